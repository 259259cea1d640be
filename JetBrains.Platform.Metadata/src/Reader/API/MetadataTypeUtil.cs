/*
 * Computes type sizes from metadata, substitutes generic arguments into base types, interfaces and
 * other type trees, and finds the loader behind a type. The three substitution overloads each
 * build a map from generic parameters to actual types and pass it to the dictionary overload. That
 * overload rewrites the type through SubstitutingTypeTransformer. GetLoader walks a type with
 * LoaderFinderVisitor and reads the loader from the assemblies it meets.
 */
namespace JetBrains.Metadata.Reader.API
{
  using System.Collections.Generic;
  using Impl;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  public static class MetadataTypeUtil
  {
    /// <summary>
    /// Returns 0 whenever the size cannot be worked out, so 0 means unknown. An explicit ClassSize
    /// wins, then the size of a primitive element type, then, for sequential layouts only, the sum
    /// of the field sizes.
    /// </summary>
    public static int GetTypeSize(IMetadataTypeInfo type)
    {
      if (type == null)
      {
        return 0;
      }

      if (type.ClassSize > 0)
      {
        return type.ClassSize;
      }

      var elementType = MetadataLoader.FindElementType(type);
      var size = elementType.GetSize();
      if (size > 0)
      {
        return size;
      }

      // Sequential and not marked with explicit class size
      if (type.Layout != ClassLayoutType.Sequential)
      {
        return 0;
      }

      var typeSize = 0;
      // A negative packing size is treated as no packing at all.
      var packingSize = type.PackingSize > 0 ? type.PackingSize : 0;
      foreach (var field in type.GetFields())
      {
        // Any field whose type is not a class type makes the whole size unknown.
        if (!(field.Type is IMetadataClassType fieldType))
          return 0;

        var fieldTypeInfo = fieldType.Type;
        // recursively compute the size of the fields
        int fieldSize = fieldTypeInfo.IsEnum()
                          ? MetadataLoader.FindElementType(fieldTypeInfo.GetUnderlyingEnumType()).GetSize()
                          : GetTypeSize(fieldTypeInfo);

        // If that fails, bail out.
        if (fieldSize == 0)
        {
          return 0;
        }

        // Adjust the size to account for padding.
        if (packingSize > 0 && fieldSize % packingSize != 0)
        {
          // Rounds up to the next multiple of the packing size: with packing 4, a 1-byte field
          // counts as 4 and a 6-byte field as 8, so a byte field plus an int field totals 8.
          fieldSize = ((fieldSize / packingSize) + 1) * packingSize;
        }

        typeSize += fieldSize;
      }

      // A sequential type with no fields also ends up returning 0 here.
      return typeSize;
    }

    /// <summary>
    /// Non-class types give null; for D&lt;int&gt; where D&lt;T&gt; derives from B&lt;T&gt;, the
    /// base B&lt;T&gt; is returned as B&lt;int&gt;.
    /// </summary>
    public static IMetadataClassType GetBaseType(this IMetadataType type)
    {
      var classType = type as IMetadataClassType;
      if (classType == null) return null;

      var baseType = classType.Type.Base;
      return baseType == null ? null : SubstituteGenericArguments(baseType, classType);
    }

    /// <summary>
    /// Expects a class type; each interface is substituted the same way as the base type and keeps
    /// its position from Interfaces.
    /// </summary>
    public static IMetadataClassType[] GetInterfaces(this IMetadataClassType classType)
    {
      var result = new IMetadataClassType[classType.Type.Interfaces.Length];
      for (int i = 0; i < classType.Type.Interfaces.Length; i++)
      {
        result[i] = SubstituteGenericArguments(classType.Type.Interfaces[i], classType);
      }

      return result;
    }

    /// <summary>
    /// Pairs the i-th generic parameter of the provider's type with its i-th argument; a
    /// non-generic class type as input, or a provider without arguments, returns the input
    /// unchanged.
    /// </summary>
    public static T SubstituteGenericArguments<T>(T inputType, IMetadataClassType substitutionsProvider) where T : IMetadataType
    {
      if (!IsGenericSubstitutionNeeded(inputType) ||
        substitutionsProvider.Arguments.Length == 0)
      {
        return inputType;
      }
      var substitutions = new Dictionary<IMetadataGenericArgument, IMetadataType>();
      for (var i = 0; i < substitutionsProvider.Arguments.Length; i++)
      {
        substitutions[substitutionsProvider.Type.GenericParameters[i]] = substitutionsProvider.Arguments[i];
      }

      return SubstituteGenericArguments<T>(inputType, substitutions);
    }

    /// <summary>
    /// Method type parameters are paired only up to the shorter of the two lists, then the owner
    /// type's parameters are added, so method-level and class-level references are both replaced in
    /// one pass.
    /// </summary>
    public static T SubstituteGenericArguments<T>(T inputType, MethodInstantiation substitutionsProvider) where T : IMetadataType
    {
      if (!IsGenericSubstitutionNeeded(inputType) ||
        (substitutionsProvider.GenericArguments.Length == 0 &&
         substitutionsProvider.MethodSpecification.OwnerType.Arguments.Length == 0))
      {
        return inputType;
      }

      var substitutions = new Dictionary<IMetadataGenericArgument, IMetadataType>();
      var method = substitutionsProvider.MethodSpecification.Method;
      int i;
      for (i = 0; i < method.GenericArguments.Length && i < substitutionsProvider.GenericArguments.Length; i++)
      {
        substitutions[method.GenericArguments[i]] = substitutionsProvider.GenericArguments[i];
      }
      var ownerType = substitutionsProvider.MethodSpecification.OwnerType;
      for (int j = 0; j < ownerType.Arguments.Length; j++)
      {
        substitutions[ownerType.Type.GenericParameters[j]] = ownerType.Arguments[j];
      }
      return SubstituteGenericArguments<T>(inputType, substitutions);
    }

    /// <summary>
    /// An empty map returns the input unchanged; otherwise the transformer copies the type and
    /// swaps each generic argument reference found in the map, leaving references not in the map as
    /// they are.
    /// </summary>
    public static T SubstituteGenericArguments<T>(IMetadataType inputType, IDictionary<IMetadataGenericArgument, IMetadataType> substitutions) where T : IMetadataType
    {
      if (substitutions.Count == 0) return (T) inputType;
      return (T) inputType.Transform(new SubstitutingTypeTransformer(substitutions));
    }

    /// <summary>
    /// Only class types without arguments are skipped; every other kind of type may contain generic
    /// argument references.
    /// </summary>
    private static bool IsGenericSubstitutionNeeded(IMetadataType type)
    {
      var ct = type as IMetadataClassType;
      return ct == null || ct.Arguments.Length > 0;
    }

    /// <summary>
    /// Each class type or generic argument reference with a non-null assembly overwrites Loader, so
    /// the last one visited decides the result.
    /// </summary>
    class LoaderFinderVisitor : RecursiveMetadataTypeVisitor
    {
      public MetadataLoader Loader { get; private set; }

      public override void VisitClassType(IMetadataClassType classType)
      {
        GuessFromAssembly(classType.Type.Assembly);
      }

      public override void VisitGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
      {
        GuessFromAssembly(genericArgumentReferenceType.Argument.Assembly);
      }

      /// <summary>
      /// Only the return type of a function pointer is visited here.
      /// </summary>
      public override void VisitFunctionPointer(IMetadataFunctionPointerType functionPointerType)
      {
        functionPointerType.MethodSignature.ReturnType.Accept(this);
      }

      private void GuessFromAssembly(IMetadataAssembly assembly)
      {
        if (assembly != null)
        {
          Loader = assembly.Internals.Loader;
        }
      }
    }

    private class SubstitutingTypeTransformer : CopyingMetadataTypeTransformer
    {
      private readonly IDictionary<IMetadataGenericArgument, IMetadataType> mySubstitutions;

      public SubstitutingTypeTransformer(IDictionary<IMetadataGenericArgument, IMetadataType> substitutions)
      {
        mySubstitutions = substitutions;
      }

      public override IMetadataType TransformGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
      {
        return mySubstitutions.ValueOrDefault(genericArgumentReferenceType.Argument) ?? genericArgumentReferenceType;
      }
    }

    /// <summary>
    /// Returns null when no visited part of the type has an assembly.
    /// </summary>
    [CanBeNull]
    public static MetadataLoader GetLoader(this IMetadataType type)
    {
      var visitor = new LoaderFinderVisitor();
      type.Accept(visitor);
      return visitor.Loader;
    }

    /// <summary>
    /// True only for a class type with exactly this name whose declaring assembly name is non-null
    /// and passes IsMscorlib.
    /// </summary>
    public static bool IsMscorlibClassType(this IMetadataType type, string fullyQualifiedName)
    {
      var ct = type as IMetadataClassType;
      if (ct == null)
        return false;

      var ti = ct.Type;
      if (ti.FullyQualifiedName != fullyQualifiedName)
        return false;

      var ai = ti.DeclaringAssemblyName;
      return ai != null && ai.IsMscorlib();
    }
  }
}
