/*
 * Builds IMetadataType values for a signature decoder that calls back into this class for each
 * signature element. Class types come from the assembly's token lookup, well-known types come from
 * its loader, and all other shapes come from MetadataTypeFactory. Generic parameter indices are
 * resolved against the TypeDecodeContext. When there is no context or no matching slot, they fall
 * back to unresolved arguments. Custom modifiers and the pinned flag are attached by rebuilding
 * the already decoded type through the nested transformer, not by changing it.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  internal class MetadataTypeBuilder : ITypeBuilder<IMetadataType, MethodSignature>
  {
    private readonly IMetadataAssembly myAssembly;
    /// <summary>
    /// May be null, in which case the generic argument builders treat every index as unresolved.
    /// </summary>
    private readonly TypeDecodeContext myTypeDecodeContext;

    public MetadataTypeBuilder([NotNull] IMetadataAssembly assembly, TypeDecodeContext typeDecodeContext)
    {
      if (assembly == null)
        throw new ArgumentNullException("assembly");

      myAssembly = assembly;
      myTypeDecodeContext = typeDecodeContext;
    }

    /// <summary>
    /// Creates a new method signature builder on each access, sharing this builder's assembly and
    /// context.
    /// </summary>
    public IMethodSignatureBuilder<IMetadataType, MethodSignature> MethodSignatureBuilder
    {
      get
      {
        return new MetadataMethodSignatureBuilder(myAssembly, myTypeDecodeContext);
      }
    }

    public IMetadataType BuildWellKnownType(ElementType type)
    {
      // The element kind is resolved to a type by the assembly's loader and then wrapped as a
      // class type.
      return MetadataTypeFactory.CreateClassType(myAssembly.Internals.Loader.GetWellKnownType(type));
    }

    public IMetadataType BuildPointerType(IMetadataType type)
    {
      return MetadataTypeFactory.CreatePointerType(type);
    }

    public IMetadataType BuildReferenceType(IMetadataType type)
    {
      return MetadataTypeFactory.CreateReferenceType(type);
    }

    public IMetadataType BuildClassType(MetadataToken typeDefOrRefOrSpecToken)
    {
      return myAssembly.Internals.GetTypeFromToken(typeDefOrRefOrSpecToken);
    }

    public IMetadataType BuildGenericInst(IMetadataType type, IMetadataType[] args)
    {
      // The cast throws InvalidCastException if the decoded generic type is not a class type. Only
      // the underlying class is kept, and the given arguments replace any it had.
      return MetadataTypeFactory.CreateClassType(((IMetadataClassType) type).Type, args);
    }

    public IMetadataType BuildTypeGenericArgument(uint index)
    {
      IMetadataGenericArgument genericArgument;
      // For example, with two type arguments in the context, index 1 maps to the second one, while
      // index 2 becomes an UnresolvedGenericArgument of kind Type.
      if (myTypeDecodeContext == null || index >= myTypeDecodeContext.TypeArguments.Length)
        genericArgument = new UnresolvedGenericArgument(index, GenericArgumentKind.Type);
      else
        genericArgument = myTypeDecodeContext.TypeArguments[index];

      return MetadataTypeFactory.CreateGenericArgumentReferenceType(genericArgument);
    }

    public IMetadataType BuildMethodGenericArgument(uint index)
    {
      IMetadataGenericArgument genericArgument;
      // Works like BuildTypeGenericArgument but uses the method arguments, and gives kind Method
      // when the index is unresolved.
      if (myTypeDecodeContext == null || index >= myTypeDecodeContext.MethodArguments.Length)
        genericArgument = new UnresolvedGenericArgument(index, GenericArgumentKind.Method);
      else
        genericArgument = myTypeDecodeContext.MethodArguments[index];

      return MetadataTypeFactory.CreateGenericArgumentReferenceType(genericArgument);
    }

    public IMetadataType BuildFunctionPointer(MethodSignature fnsig)
    {
      return MetadataTypeFactory.CreateFunctionPointerType(fnsig);
    }

    public IMetadataType BuildArrayType(IMetadataType elementType, uint rank, uint[] sizes, int[] lBounds)
    {
      return MetadataTypeFactory.CreateArrayType(elementType, rank, sizes, lBounds);
    }

    public IMetadataType BuildArrayType(IMetadataType elementType)
    {
      return MetadataTypeFactory.CreateArrayType(elementType);
    }

    public IMetadataType AddRequiredModifier(IMetadataType type, IMetadataType modifier)
    {
      return AddModifier(type, MetadataTypeFactory.CreateModifier(MetadataModifierKind.Required, modifier));
    }

    public IMetadataType AddOptionalModifier(IMetadataType type, IMetadataType modifier)
    {
      return AddModifier(type, MetadataTypeFactory.CreateModifier(MetadataModifierKind.Optional, modifier));
    }

    public IMetadataType AddPinnedConstraint(IMetadataType type)
    {
      // An empty modifier list with orPinned set only marks the type as pinned and leaves its
      // existing modifiers as they were.
      return type.Transform(new ModifiersTransformer(EmptyArray<IMetadataTypeModifier>.Instance, true));
    }

    /// <summary>
    /// Returns the shared UndecodedType instance rather than a new object.
    /// </summary>
    public IMetadataType BuildUndecodedType()
    {
      return UnknownMetadataType.UndecodedType;
    }

    private static IMetadataType AddModifier(IMetadataType type, IMetadataTypeModifier modifier)
    {
      // Repeated calls append modifiers in call order, after any modifiers the type already has.
      return type.Transform(new ModifiersTransformer(new[] {modifier}, false));
    }

    /// <summary>
    /// Rebuilds a type of any shape with the extra modifiers appended after its existing ones. The
    /// pinned flag ends up set if it was already set or if orPinned is true. Every other part of
    /// the type is carried over unchanged.
    /// </summary>
    private class ModifiersTransformer : IMetadataTypeTransformer
    {
      private readonly IMetadataTypeModifier[] myTypeModifiers;
      /// <summary>
      /// ORed with the type's own flag, so a transform can set pinned but never clear it.
      /// </summary>
      private readonly bool myOrPinned;

      public ModifiersTransformer(IMetadataTypeModifier[] typeModifiers, bool orPinned)
      {
        myTypeModifiers = typeModifiers;
        myOrPinned = orPinned;
      }

      public IMetadataType TransformArrayType(IMetadataArrayType arrayType)
      {
        IMetadataTypeModifier[] typeModifiers =
          arrayType.TypeModifiers.Concat(myTypeModifiers).ToArray();

        // A vector has only an element type, so rank, sizes and lower bounds are passed only for
        // general arrays.
        if (arrayType.IsVector)
        {
          return MetadataTypeFactory.CreateArrayType(arrayType.ElementType, typeModifiers, arrayType.Pinned | myOrPinned);
        }
        else
        {
          return MetadataTypeFactory.CreateArrayType(arrayType.ElementType, arrayType.Rank, arrayType.Sizes, arrayType.LBounds, typeModifiers,
                                                      arrayType.Pinned | myOrPinned);
        }
      }

      public IMetadataType TransformClassType(IMetadataClassType classType)
      {
        return MetadataTypeFactory.CreateClassType(classType.Type, classType.Arguments,
                                                   classType.TypeModifiers.Concat(myTypeModifiers).ToArray(), classType.Pinned | myOrPinned);
      }

      public IMetadataType TransformPointerType(IMetadataPointerType pointerType)
      {
        return MetadataTypeFactory.CreatePointerType(pointerType.Type,
                                                     pointerType.TypeModifiers.Concat(myTypeModifiers).ToArray(),
                                                     pointerType.Pinned | myOrPinned);
      }

      public IMetadataType TransformReferenceType(IMetadataReferenceType referenceType)
      {
        return MetadataTypeFactory.CreateReferenceType(referenceType.Type,
                                                     referenceType.TypeModifiers.Concat(myTypeModifiers).ToArray(),
                                                     referenceType.Pinned | myOrPinned);
      }

      public IMetadataType TransformGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
      {
        return MetadataTypeFactory.CreateGenericArgumentReferenceType(
          genericArgumentReferenceType.Argument,
          genericArgumentReferenceType.TypeModifiers.Concat(myTypeModifiers).ToArray(),
          genericArgumentReferenceType.Pinned | myOrPinned);
      }

      public IMetadataType TransformFunctionPointerType(IMetadataFunctionPointerType functionPointerType)
      {
        return MetadataTypeFactory.CreateFunctionPointerType(
          functionPointerType.MethodSignature,
          functionPointerType.TypeModifiers.Concat(myTypeModifiers).ToArray(),
          functionPointerType.Pinned | myOrPinned);
      }
    }
  }
}
