namespace JetBrains.Metadata.Utils.Pdb.SrcSrv
{
  /// <summary>
  /// Where a source file named in the source server stream comes from: a file on this disk, a
  /// command that fetches it, or a web address.
  /// </summary>
  public enum SourceLocationKind
  {
    LocalDisk,
    ExternalCommand,
    HTTP
  }
}
