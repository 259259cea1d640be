namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A manifest resource of an assembly (ManifestResource row): its name and where its bytes are.
  /// </summary>
  public interface IMetadataManifestResource
  {
    string Name { get; }
    IManifestResourceDisposition GetDisposition();
  }
}
