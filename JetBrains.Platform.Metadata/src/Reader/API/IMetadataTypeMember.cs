namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A member of a type: a field, method, property or event.
  /// </summary>
  public interface IMetadataTypeMember : IMetadataEntity
  {
    string Name { get; }
    IMetadataTypeInfo DeclaringType { get; }
  }
}
