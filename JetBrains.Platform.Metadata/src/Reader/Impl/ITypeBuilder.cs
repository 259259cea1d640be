/*
 * Defines a generic builder that produces a type representation of any kind T from metadata type
 * elements; the composite builders take already built T values, so nested types are assembled from
 * the inside out.
 */
using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Reader.Impl
{
  public interface ITypeBuilder<T>
  {
    T BuildWellKnownType(ElementType type);

    T BuildPointerType(T type);

    T BuildReferenceType(T type);

    T BuildClassType(MetadataToken typeDefOrRefOrSpecToken);

    /// <summary>
    /// Generic parameters of a type or method are referred to by index, not by name.
    /// </summary>
    T BuildTypeGenericArgument(uint index);

    T BuildGenericInst(T type, T[] args);

    T BuildMethodGenericArgument(uint index);

    T BuildArrayType(T elementType, uint rank, uint[] sizes, uint[] lBounds);

    T AddRequiredModifier(T type, T modifier);

    T AddOptionalModifier(T type, T modifier);

    T BuildUndecodedType();
  }
}
