namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A managed reference (byref) type.
  /// </summary>
  public interface IMetadataReferenceType : IMetadataType
  {
    IMetadataType Type { get; }
  }
}
