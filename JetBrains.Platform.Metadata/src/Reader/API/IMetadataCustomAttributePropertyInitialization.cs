namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A named argument of an attribute that sets a property.
  /// </summary>
  public interface IMetadataCustomAttributePropertyInitialization
  {
    IMetadataProperty Property { get; }
    MetadataAttributeValue Value { get; }
  }
}
