using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun.DiffViewer
{
  /// <summary>
  /// An external program that shows the difference between a local file and its workspace revision.
  /// </summary>
  public interface IDiffViewerInfo
  {
    /// <summary>
    /// Null when the program is not found.
    /// </summary>
    [CanBeNull]
    string PathToExe { get; }

    /// <summary>
    /// The program's command line for the two files and their labels.
    /// </summary>
    [NotNull]
    string GetArguments([NotNull] string pathToCurrentFile, [NotNull] string pathToWorkspaceFile, [NotNull] string currentFileLabel, long workspaceFileRevision);
  }
}
