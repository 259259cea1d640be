using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Each member turns one decoded signature element into a TType; function pointer signatures
  /// are built through <see cref="MethodSignatureBuilder"/> as TMethodSignature.
  /// </summary>
  public interface ITypeBuilder<TType, TMethodSignature>
  {
    IMethodSignatureBuilder<TType, TMethodSignature> MethodSignatureBuilder { get; }

    TType BuildWellKnownType(ElementType type);
    TType BuildPointerType(TType type);
    TType BuildReferenceType(TType type);
    TType BuildClassType(MetadataToken typeDefOrRefOrSpecToken);
    TType BuildGenericInst(TType type, TType[] args);
    TType BuildTypeGenericArgument(uint index);
    TType BuildMethodGenericArgument(uint index);
    TType BuildFunctionPointer(TMethodSignature signature);
    TType BuildArrayType(TType elementType, uint rank, uint[] sizes, int[] lBounds);
    /// <summary>Single-dimensional zero-based array (SZARRAY).</summary>
    TType BuildArrayType(TType elementType);
    TType AddRequiredModifier(TType type, TType modifier);
    TType AddOptionalModifier(TType type, TType modifier);
    TType AddPinnedConstraint(TType type);
    /// <summary>Fallback result when a signature element cannot be decoded.</summary>
    TType BuildUndecodedType();
  }

  /// <summary>
  /// Turns the decoded parts of a method signature into a TSignature.
  /// </summary>
  public interface IMethodSignatureBuilder<TType, TSignature>
  {
    /// <summary>The type builder for the signature's types, given its number of generic arguments.</summary>
    ITypeBuilder<TType, TSignature> GetTypeBuilder(uint methodGenericArgumentsCount);

    TSignature BuildMethodSignature(bool isVararg, bool hasThis, uint genericArgumentsCount, TType returnType,
                                    TType[] parameterTypes, TType[] varargParameterTypes);
  }
}
