/*
 * Supplies, per solution, the extension of the file in the focused text control to the shell-level
 * exception report provider. The constructor adds the instance to that provider's Handlers for the
 * given lifetime, so it is removed when that lifetime ends. Handle looks up the project file under
 * a read lock, inside a reentrancy guard unless one is already executing, and returns the
 * extension without its dot, a placeholder when it is empty, or an empty list.
 */
namespace JetBrains.IDE
{
  [global::JetBrains.ProjectModel.SolutionComponent]
  public class CurrentFileTypeExceptionReportDataProviderWithSolution : CurrentFileTypeExceptionReportDataProvider.IHandler
  {
    readonly CurrentFileTypeExceptionReportDataProvider myCurrentFileTypeExceptionReportDataProvider;
    readonly global::JetBrains.Application.IShellLocks myShellLocks;
    readonly global::JetBrains.DocumentManagers.DocumentManager myDocumentManager;

    public CurrentFileTypeExceptionReportDataProviderWithSolution(global::JetBrains.DataFlow.Lifetime lifetime, global::JetBrains.DocumentManagers.DocumentManager documentManager, CurrentFileTypeExceptionReportDataProvider currentFileTypeExceptionReportDataProvider, global::JetBrains.Application.IShellLocks shellLocks) {
      myDocumentManager = documentManager;
      myShellLocks = shellLocks;
      myCurrentFileTypeExceptionReportDataProvider = currentFileTypeExceptionReportDataProvider;
      myCurrentFileTypeExceptionReportDataProvider.Handlers.Add(lifetime, this);
    }

    public global::System.Collections.Generic.ICollection<string> Handle(global::JetBrains.Application.IShellLocks shellLocks, global::JetBrains.TextControl.ITextControl focusedTextControl) {
      try {
        global::JetBrains.ProjectModel.IProjectFile projectFile = null;
        // When a guarded execution is already running the lookup runs directly; otherwise
        // TryExecute wraps it, and if the action did not run, projectFile is still null and the
        // empty list is returned.
        if (shellLocks.ReentrancyGuard.IsExecuting)
          projectFile = GetProjectFile(focusedTextControl);
        else
          shellLocks.ReentrancyGuard.TryExecute("get_project_file", () => { projectFile = GetProjectFile(focusedTextControl); });
        if (projectFile == null)
          return global::JetBrains.Util.EmptyList<string>.InstanceList;
        var extension = projectFile.Location.ExtensionNoDot;
        // An empty extension is reported as "<No Extension>" rather than as an empty entry in the
        // joined list.
        extension = global::JetBrains.Util.StringUtil.IsEmpty(extension) ? "<No Extension>" : extension;
        return new[] { extension };
      } catch (global::System.Exception ex) {
        global::JetBrains.Util.Logger.LogExceptionSilently(ex);
      }
      return global::JetBrains.Util.EmptyList<string>.InstanceList;
    }

    [global::JetBrains.Annotations.CanBeNull]
    global::JetBrains.ProjectModel.IProjectFile GetProjectFile(global::JetBrains.TextControl.ITextControl focusedTextControl) {
      global::JetBrains.ProjectModel.IProjectFile projectFile = null;
      // The document manager is queried under the read lock; the method is marked CanBeNull, and
      // Handle treats a null result as no project file.
      global::JetBrains.Application.IShellLocksEx.ExecuteWithReadLock(myShellLocks, () => projectFile = myDocumentManager.TryGetProjectFile(focusedTextControl.Document));
      
      return projectFile;
    }
  }
}
