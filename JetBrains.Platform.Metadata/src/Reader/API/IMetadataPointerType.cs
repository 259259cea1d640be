namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// An unmanaged pointer type.
  /// </summary>
  public interface IMetadataPointerType : IMetadataType
  {
    IMetadataType Type { get; }
  }
}
