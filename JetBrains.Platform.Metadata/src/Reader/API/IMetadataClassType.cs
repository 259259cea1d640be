namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A class or value type, with its type arguments when generic.
  /// </summary>
  public interface IMetadataClassType : IMetadataType
  {
    JetBrains.Metadata.Reader.API.IMetadataTypeInfo Type { get; }
    IMetadataType[] Arguments { get; }
  }
}
