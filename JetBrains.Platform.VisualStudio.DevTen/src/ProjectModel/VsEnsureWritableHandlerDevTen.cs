/*
 * Takes part in making solution files writable inside Visual Studio. When files are about to be
 * made writable, it gets each document's operations handler to expect a change callback caused by
 * this activity, for the length of the base operation only. Its writability check first rejects
 * documents with read-only regions, pending changes or a locked text buffer. A buffer still
 * loading counts as writable, and only otherwise does the check defer to the base query.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Shell.Interop;
using System.Linq;

namespace JetBrains.VsIntegration.DevTen.ProjectModel
{
  [SolutionComponent]
  internal class VsEnsureWritableHandlerDevTen : VsEnsureWritableHandler
  {
    public VsEnsureWritableHandlerDevTen([NotNull] ISolution solution, IVsQueryEditQuerySave2 vsQueryEditQuerySave2, IShellLocks locks,
      IFileSystemTracker fileSystemTracker)
      : base(solution, vsQueryEditQuerySave2, fileSystemTracker, locks)
    {
    }

    protected override void OnMakingWritable(MakingWritableEventArgs args)
    {
      // Nothing is to be made writable, so no expectations are set and the base handler is not
      // called.
      if (args.IsEmpty)
        return;
      var documentManager = DocumentManager.GetInstance(Solution);
      // The cast throws for a document that is not a VsDocumentWhidbey. Handlers of any other type
      // are dropped by OfType.
      var handlers =
        args.FilesToMakeWritable.Select(f => ((VsDocumentWhidbey) documentManager.GetOrCreateDocument(f)).DocumentOperationsHandler).
          OfType<VsDocumentOperationsHandlerWhidbey>().ToList();

      // All expectations join one lifetime that ends when the using block exits, so they cover
      // exactly the base call.
      using (Lifetimes.CreateAtomic(dis =>
                                      {
                                        handlers.ForEach(
                                          ha => dis.Add(ha.ExpectChangeCallbackForOurActivity(null, null)));
                                      }))
      {
        base.OnMakingWritable(args);
      }
    }

    protected override bool QueryIsWritable(IProjectFile profile)
    {
      if (profile == null)
        throw new System.ArgumentNullException("profile");

      var document = (VsDocumentWhidbey) DocumentManager.GetInstance(Solution).GetOrCreateDocument(profile);
      // The checks run in order: read-only regions, pending changes, buffer locked, buffer
      // loading. The first one that matches decides the answer.
      if (document.ContainsReadOnlyRegions())
        return false;
      if (document.ContainsPendingChanges())
        return false;
      IVsTextBuffer stream = document.TryGetVsTextStream();
      // With no text buffer, the flag checks are skipped and the base query decides.
      if (stream.IsNotNull)
      {
        var flags = stream.GetStateFlags();
        if ((flags & BUFFERSTATEFLAGS.BSF_LOCKED) != 0)
          return false;
        if ((flags & BUFFERSTATEFLAGS.BSF_INLOAD) != 0)
          return true;
      }
      return base.QueryIsWritable(profile);
    }
  }
}
