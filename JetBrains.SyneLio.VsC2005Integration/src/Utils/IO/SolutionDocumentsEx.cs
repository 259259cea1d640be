using JetBrains.Annotations;
using JetBrains.IDE;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.SyneLio.Utils.IO
{
  /// <summary>
  /// The solution's files as the IDE holds them: saved from its editors, opened in one.
  /// </summary>
  public static class SolutionDocumentsEx
  {
    /// <summary>
    /// Has the IDE save its open documents (on its main thread), so what is on disk is what the user sees; a failure is
    /// only logged.
    /// </summary>
    public static void TrySaveAllDocuments([NotNull] this ISolution solution, [NotNull] IThreading threading)
    {
      threading.Dispatcher.Invoke("TrySaveAllDocuments", () =>
        Logger.CatchSilent(() => solution.GetComponent<VsIntegrationHelper>().ExecuteCommand("File.SaveAll", string.Empty)));
    }

    public static void OpenFile([NotNull] this ISolution solution, [NotNull] FileSystemPath path)
    {
      EditorManager.GetInstance(solution).OpenFile(path, true, TabOptions.Default);
    }
  }
}
