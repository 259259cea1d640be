namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A custom modifier (modreq or modopt) of a signature type.
  /// </summary>
  public interface IMetadataTypeModifier
  {
    MetadataModifierKind Kind { get; }
    IMetadataType Type { get; }
  }
}
