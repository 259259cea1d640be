namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A function pointer type (FNPTR) and the signature of the functions it points to.
  /// </summary>
  public interface IMetadataFunctionPointerType : IMetadataType
  {
    MethodSignature MethodSignature { get; }
  }
}
