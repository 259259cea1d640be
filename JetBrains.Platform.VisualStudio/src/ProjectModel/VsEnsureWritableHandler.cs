/*
 * Answers make-writable requests through the Visual Studio QueryEdit service
 * (IVsQueryEditQuerySave2), which can check files out of source control. OnMakingWritable gathers
 * every requested path and makes one QueryEditFiles call with in-memory edits disallowed. It then
 * turns the verdict into an EnsureWritableResult and a message. QueryIsWritable asks about a
 * single file in report-only mode, so nothing is checked out. Both methods assert dispatcher
 * access before calling the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Registered per solution and built on the base EnsureWritableHandler.
  /// </summary>
  [SolutionComponent]
  public class VsEnsureWritableHandler : EnsureWritableHandler
  {
    [NotNull] private readonly IVsQueryEditQuerySave2 myVsQueryEditQuerySave2;
    private readonly IFileSystemTracker myFileSystemTracker;

    /// <summary>
    /// Maps QueryEdit more-info flags to user messages. GetQueryEditResultMessage picks one entry
    /// from this table when an edit is cancelled.
    /// </summary>
    private readonly IDictionary<tagVSQueryEditResultFlags, string> myMapQueryEditResultToMessage =
      new Dictionary<tagVSQueryEditResultFlags, string>
      {
#pragma warning disable 1591
        {tagVSQueryEditResultFlags.QER_MaybeCheckedout, "Files checked-out to edit."},
        {tagVSQueryEditResultFlags.QER_MaybeChanged, "Files changed on checkout."},
        {tagVSQueryEditResultFlags.QER_InMemoryEdit, "Safe to edit files in memory."},
        {tagVSQueryEditResultFlags.QER_InMemoryEditNotAllowed, "Edit denied because in-memory edit not allowed."},
        {tagVSQueryEditResultFlags.QER_NoisyPromptRequired, "Silent mode operation does not permit UI."},
        {tagVSQueryEditResultFlags.QER_CheckoutCanceledOrFailed, "Edit not allowed because checkout failed."},
        {tagVSQueryEditResultFlags.QER_EditNotPossible, "Edit will never be allowed because of current option settings or external conditions."},
        {tagVSQueryEditResultFlags.QER_ReadOnlyNotUnderScc, "Edit not allowed because file is read-only on disk." },
        {tagVSQueryEditResultFlags.QER_ReadOnlyUnderScc, "Edit not allowed because file is read-only and under source control (probably checked in)."}
#pragma warning restore 1591    
      };

    /// <summary>
    /// Throws ArgumentNullException for a null solution or a null query service.
    /// </summary>
    protected VsEnsureWritableHandler([NotNull] ISolution solution,
                                      [NotNull] IVsQueryEditQuerySave2 vsQueryEditQuerySave2, IFileSystemTracker fileSystemTracker, [NotNull] IShellLocks locks)
      : base(solution, locks)
    {
      if (solution == null) throw new ArgumentNullException("solution");
      if (vsQueryEditQuerySave2 == null) throw new ArgumentNullException("vsQueryEditQuerySave2");

      myVsQueryEditQuerySave2 = vsQueryEditQuerySave2;
      myFileSystemTracker = fileSystemTracker;
    }

    /// <summary>
    /// The base handler runs first. An empty request returns right after it, without asserting the
    /// dispatcher or calling Visual Studio.
    /// </summary>
    protected override void OnMakingWritable(MakingWritableEventArgs args)
    {
      base.OnMakingWritable(args);

      if (args.IsEmpty)
        return;

      Locks.Dispatcher.AssertAccess();

      uint flags;
      uint saveOrReloadNeeded;
      // Merges the locations of the project files with the extra paths and converts both to full
      // path strings for the native call.
      string[] filesToMakeWritable = args.FilesToMakeWritable.Select(profile => profile.Location)
                                         .Concat(args.PathsToMakeWritable)
                                         .ToList()
                                         .Select(path => path.FullPath)
                                         .ToArray();
      // QEF_DisallowInMemoryEdits asks for real writability on disk. An edit that would only be
      // allowed in memory is therefore not reported as success.
      var result = (HResults) myVsQueryEditQuerySave2.QueryEditFiles((uint) tagVSQueryEditFlags.QEF_DisallowInMemoryEdits,
                                                                     filesToMakeWritable.Length, filesToMakeWritable,
                                                                     null, null, out flags, out saveOrReloadNeeded);

      // A failing HRESULT is turned into an exception only to build the message text. The result
      // becomes RequestFailed and nothing is thrown.
      if (result.Failed())
      {
        Exception exception = Marshal.GetExceptionForHR((int) result);
        args.Result = EnsureWritableResult.RequestFailed;
        args.Message = string.Format("Failed to open file for writing: {0}.{1}{2}", exception.Message,
                                     Environment.NewLine, exception.StackTrace);
      }
      else
        switch ((tagVSQueryEditResult) flags)
        {
          // Only QER_EditOK and QER_NoEdit_UserCanceled set a result here. Any other verdict
          // leaves args as the base handler left them.
          case tagVSQueryEditResult.QER_EditOK:
            args.Result = EnsureWritableResult.Success;
            break;
          case tagVSQueryEditResult.QER_NoEdit_UserCanceled:
            // The second out value of QueryEditFiles carries the more-info flags, and these choose
            // which message is shown.
            var queryEditResultMessage = GetQueryEditResultMessage((tagVSQueryEditResultFlags) saveOrReloadNeeded);
            if (queryEditResultMessage != null)
            {
              args.Message = queryEditResultMessage;
              args.Result = EnsureWritableResult.AbortedByUser;
            }
            else
            {
              // Used when none of the mapped flags is set.
              args.Result = EnsureWritableResult.AbortedByUser;
              args.Message = "User cancelled";
            }

            break;
        }
    }

    /// <summary>
    /// Returns true only when the verdict is QER_EditOK. QEF_ReportOnly asks for the status without
    /// checking anything out, and a failing HRESULT is raised through AssertSucceeded.
    /// </summary>
    protected override bool QueryIsWritable(IProjectFile projectFile)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      Locks.Dispatcher.AssertAccess();

      uint flags;
      uint saveOrReloadNeeded;

      int hr = myVsQueryEditQuerySave2.QueryEditFiles(
        (uint) (tagVSQueryEditFlags.QEF_DisallowInMemoryEdits | tagVSQueryEditFlags.QEF_ReportOnly),
        1, new[] {projectFile.Location.FullPath}, null, null,
        out flags, out saveOrReloadNeeded);

      HResultsEx.AssertSucceeded(hr, "Could not query for the files writable status.");
      return flags == (uint) tagVSQueryEditResult.QER_EditOK;
    }

    [CanBeNull]
    private string GetQueryEditResultMessage(tagVSQueryEditResultFlags rgrfMoreInfo)
    {
      //Dictionary keys are sorted by QueryEdit flag priority
      List<tagVSQueryEditResultFlags> keys = myMapQueryEditResultToMessage.Keys.ToList();
      // Keys are sorted by their numeric flag value and then scanned from the largest down. For
      // example, if two mapped flags are both set, the one with the larger value supplies the
      // message. The method returns null when no mapped flag is present.
      keys.Sort();
      for (int index = keys.Count - 1; index >= 0; index--)
      {
        tagVSQueryEditResultFlags key = keys[index];
        if (rgrfMoreInfo.Has(key)) return myMapQueryEditResultToMessage[key];
      }

      return null;
    }
  }
}
