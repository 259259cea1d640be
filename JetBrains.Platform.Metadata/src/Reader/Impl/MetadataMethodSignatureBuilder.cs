using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Builds method signatures of metadata types for one assembly; generic parameters resolve
  /// through the decode context.
  /// </summary>
  internal class MetadataMethodSignatureBuilder : IMethodSignatureBuilder<IMetadataType, MethodSignature>
  {
    private readonly IMetadataAssembly myAssembly;
    private readonly TypeDecodeContext myTypeDecodeContext;

    public MetadataMethodSignatureBuilder(IMetadataAssembly assembly, TypeDecodeContext typeDecodeContext)
    {
      myAssembly = assembly;
      myTypeDecodeContext = typeDecodeContext;
    }

    /// <summary>Only the type's generic parameters are known; method ones stay unresolved.</summary>
    public MetadataMethodSignatureBuilder(IMetadataAssembly assembly, IMetadataGenericArgument[] typeArguments)
      : this(assembly, new TypeDecodeContext(typeArguments, EmptyArray<IMetadataGenericArgument>.Instance))
    {
    }

    public ITypeBuilder<IMetadataType, MethodSignature> GetTypeBuilder(uint methodGenericArgumentsCount)
    {
      return new MetadataTypeBuilder(myAssembly, myTypeDecodeContext);
    }

    public MethodSignature BuildMethodSignature(bool isVararg, bool hasThis, uint genericArgumentsCount, IMetadataType returnType,
                                                IMetadataType[] parameterTypes, IMetadataType[] varargParameterTypes)
    {
      return new MethodSignature(isVararg, hasThis, genericArgumentsCount, returnType, parameterTypes, varargParameterTypes);
    }
  }
}
