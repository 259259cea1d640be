/*
 * Decides whether a project file may be made writable and wraps the base make-writable step for
 * Visual Studio documents. OnMakingWritable gets or creates a document for each requested file and
 * collects their Whidbey operation handlers. It adds what each handler's
 * ExpectChangeCallbackForOurActivity returns to one atomic lifetime that spans only the base call.
 * QueryIsWritable refuses a file whose document has read-only regions, pending changes, or a text
 * buffer flagged modified or file-system read-only, and only then defers to the base check.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.Whidbey.DocumentModel;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.Util;



namespace JetBrains.VsIntegration.Whidbey.ProjectModel
{
  [SolutionComponent]
  internal class VsEnsureWritableHandlerWhidbey : VsEnsureWritableHandler
  {
    public VsEnsureWritableHandlerWhidbey([NotNull] ISolution solution, IVsQueryEditQuerySave2 vsQueryEditQuerySave2, IShellLocks locks, IFileSystemTracker fileSystemTracker)
      : base(solution, vsQueryEditQuerySave2, fileSystemTracker, locks)
    {
    }

    protected override void OnMakingWritable(MakingWritableEventArgs args)
    {
      // An empty request creates no documents and skips the base call as well.
      if (args.IsEmpty)
        return;

      DocumentManager documentManager = DocumentManager.GetInstance(Solution);

      // ToList runs the query once, so every document is created before the lifetime opens;
      // handlers of any other type are dropped by OfType.
      var handlers = args.FilesToMakeWritable.Select(f => ((VsDocumentWhidbey) documentManager.GetOrCreateDocument(f)).DocumentOperationsHandler).OfType<VsDocumentOperationsHandlerWhidbey>().ToList(); 
      
      // The lifetime receives each handler's result, so those registrations end together when the
      // lifetime is disposed.
      Action<Lifetime> action = dis => handlers.ForEach(ha => dis.Add(ha.ExpectChangeCallbackForOurActivity(null, null)));
      using (Lifetimes.CreateAtomic(action))
      {
        // The base call runs while every handler is registered, and the using block closes the
        // lifetime right after it.
        base.OnMakingWritable(args);
      }
    }

    protected override bool QueryIsWritable(IProjectFile profile)
    {
      if (profile == null) throw new ArgumentNullException("profile");

      VsDocumentWhidbey document = (VsDocumentWhidbey) DocumentManager.GetInstance(Solution).GetOrCreateDocument(profile);

      // Check order matters: read-only regions, pending changes and a modified buffer each force
      // false before the base check is consulted.
      if (document.ContainsReadOnlyRegions())
        return false;

      if (document.ContainsPendingChanges())
        return false;

      IVsTextBuffer vsTextBuffer = document.TryGetVsTextStream();
      // Without a text buffer the flag checks are skipped and the decision rests on the base
      // check.
      if (vsTextBuffer.IsNotNull)
      {
        BUFFERSTATEFLAGS stateFlags = vsTextBuffer.GetStateFlags();
        // The flags are a bitmask, so each state is tested on its own bit.
        if ((stateFlags & BUFFERSTATEFLAGS.BSF_MODIFIED) != 0)
        {
          return false;
        }
        // A buffer flagged as read-only on the file system is reported as not writable here without
        // consulting the base check.
        if ((stateFlags & BUFFERSTATEFLAGS.BSF_FILESYS_READONLY) != 0)
          return false;
      }

      return base.QueryIsWritable(profile);
    }
  }
}
