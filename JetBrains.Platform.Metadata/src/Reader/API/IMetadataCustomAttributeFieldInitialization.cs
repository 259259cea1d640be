namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A named argument of an attribute that sets a field.
  /// </summary>
  public interface IMetadataCustomAttributeFieldInitialization
  {
    IMetadataField Field { get; }
    MetadataAttributeValue Value { get; }
  }
}
