/*
 * Lists the three kinds a source location can take: PATH, CMD and HTTP.
 */
namespace JetBrains.Metadata.Utils.Pdb
{
  public enum SourceLocationKind
  {
    PATH, CMD, HTTP
  }
}
