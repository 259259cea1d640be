/*
 * Pairs a MethodSpecification with the concrete type arguments of a generic method. The arguments
 * are either given directly or decoded from a MethodSpec metadata row. FromToken reads the row's
 * method reference and instantiation blob, resolves the method through the assembly, and passes
 * the blob to FromBlob, which decodes one type per argument with the same TypeDecodeContext.
 * Equality compares the specification and the argument arrays element by element. Hashing uses
 * only the specification, so equal instances always hash alike.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary> A method specification with specified type arguments resulting in a fully instantiated method. </summary>
  public class MethodInstantiation : IEquatable<MethodInstantiation>
  {
    /// <summary>
    /// Both arguments are required. An empty array stands for an instantiation with no type
    /// arguments, which is what the one-argument constructor supplies.
    /// </summary>
    public MethodInstantiation([NotNull] MethodSpecification methodSpecification, [NotNull] IMetadataType[] genericArguments)
    {
      if (methodSpecification == null)
        throw new ArgumentNullException("methodSpecification");

      if (genericArguments == null)
        throw new ArgumentNullException("genericArguments");

      MethodSpecification = methodSpecification;
      GenericArguments = genericArguments;
    }

    public MethodInstantiation([NotNull] MethodSpecification methodSpecification)
      : this(methodSpecification, EmptyArray<IMetadataType>.Instance)
    {
    }

    [NotNull]
    public MethodSpecification MethodSpecification { get; private set; }

    [NotNull]
    public IMetadataType[] GenericArguments { get; private set; }

    private static MethodInstantiation FromBlob(IBlob blob, IMetadataAssembly assembly, MethodSpecification methodSpecification,
                                                TypeDecodeContext context)
    {
      var reader = blob.CreateReader();
      // Skips the first byte of the MethodSpec signature without checking it, because the
      // compressed argument count comes after it.
      reader.ReadByte();
      var argc = reader.ReadCompressedInteger();
      var args = new IMetadataType[argc];

      // Types are decoded in blob order, so args[i] is the i-th method type argument, and a count
      // of 0 gives an empty array.
      for (var i = 0U; i < argc; ++i)
        args[i] = assembly.Internals.DecodeType(reader, context);

      return new MethodInstantiation(methodSpecification, args);
    }

    internal static MethodInstantiation FromSpecification(MethodSpecification methodSpecification)
    {
      return new MethodInstantiation(methodSpecification);
    }

    internal static MethodInstantiation FromToken(MetadataToken methodSpecToken, IMetadataAssembly assembly,
                                                  TypeDecodeContext context)
    {
      var props = assembly.MetadataAccess.GetMethodSpecProperties(methodSpecToken);
      var methodSpecification = assembly.Internals.GetMethodFromToken(props.MethodDefOrRef, context);
      return FromBlob(props.Instantiation, assembly, methodSpecification, context);
    }

    public bool Equals(MethodInstantiation other)
    {
      if (other == null)
        return false;

      // Uses the specification's own equality, so the owner type and method must match as well as
      // every type argument.
      return Equals(MethodSpecification, other.MethodSpecification) &&
             ArrayUtil.Equals(GenericArguments, other.GenericArguments);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as MethodInstantiation);
    }

    public override int GetHashCode()
    {
      return MethodSpecification.GetHashCode();
    }

    public override string ToString()
    {
      // Covers MethodSpecification.Null, whose owner and method are both null.
      if (MethodSpecification.OwnerType == null ||
          MethodSpecification.Method == null)
        return "<NullMethodInstantiation>";

      // For example, an unresolved method Foo on A.B with arguments System.Int32 and System.String
      // prints as UnresolvedMethodInstantiation(A.B::Foo<System.Int32, System.String>).
      return (MethodSpecification.Method.IsResolved? "" : "Unresolved") + 
        "MethodInstantiation(" + MethodSpecification.OwnerType.FullName + "::" + MethodSpecification.Method.Name + 
        "<" + GenericArguments.Select(x=>x.FullName).AggregateString(", ", (x,y)=>x.Append(y)) + ">)";
    }
  }
}
