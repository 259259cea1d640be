#region Using Directives

using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

#endregion

namespace JetBrains.VsIntegration.Settings
{
  /// <summary>
  /// We need to present editor with the monitored files, because we can deliver the changes to them. Editor it's something closer to the user, so it can ask user for checking out this files
  /// </summary>
  public class VSFileSettingsStorageQueryWritabilityHandler : FileSettingsStorageBehavior.IFileSettingsStorageBehaviorProvider
  {
    /// <summary>
    /// Editor service that decides whether a file may be edited, and can ask the user to check it
    /// out.
    /// </summary>
    private readonly IVsQueryEditQuerySave2 myVsQueryEditQuery;

    public VSFileSettingsStorageQueryWritabilityHandler(IVsQueryEditQuerySave2 vsQueryEditQuery)
    {
      myVsQueryEditQuery = vsQueryEditQuery;
    }

    #region IFileSettingsStorageBehaviorProvider Members

    /// <summary>
    /// Attaches nothing to the storage behaviour; callers use QueryEditFile directly.
    /// </summary>
    public void Bind(Lifetime lifetime, FileSettingsStorageBehavior behavior)
    {
      // do nothing, use this object as a service
    }

    #endregion

    public bool QueryEditFile(FileSystemPath path)
    {
      uint verdict;
      uint more;
      // Queries exactly one file; a failed HRESULT asserts instead of returning false. The flag
      // value is passed through as is.
      HResultsEx.AssertSucceeded(myVsQueryEditQuery.QueryEditFiles(0x2, 1, new[] { path.ToString() }, null, null, out verdict, out more),
                               "Could not query for the files writable status.");
      // Any verdict other than QER_EditOK, including when editing is allowed only after changes,
      // counts as not writable.
      return verdict == (uint)tagVSQueryEditResult.QER_EditOK;
    }
  }
}
