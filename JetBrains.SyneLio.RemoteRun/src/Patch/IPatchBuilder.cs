using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun.Patch
{
  /// <summary>
  /// Writes the changes of a personal build into its patch, item by item, parents before children; a file's content is
  /// read from its local path.
  /// </summary>
  public interface IPatchBuilder
  {
    void AddFile([NotNull] VcsUri uri, [NotNull] string localPath);

    void AddDir([NotNull] VcsUri uri);

    void EditFile([NotNull] VcsUri uri, [NotNull] string localPath);

    /// <summary>
    /// Deletes a file or a directory.
    /// </summary>
    void Delete([NotNull] VcsUri uri);

    void RenameFile([NotNull] VcsUri from, [NotNull] VcsUri to);

    void RenameDir([NotNull] VcsUri from, [NotNull] VcsUri to);
  }
}
