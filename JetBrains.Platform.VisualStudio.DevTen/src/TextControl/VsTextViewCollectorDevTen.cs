/*
 * Keeps a reentrancy-guarded set of the WPF text views open in the IDE by harvesting them from the
 * running document table. A harvest runs once after one second, every 16 seconds, and whenever a
 * document window is about to show or a view registers. Each pass adds only views not yet in the
 * set and hooks their Closed event so they are removed later. A harvest walks each running
 * document's data, resolves it to a text buffer, lists that buffer's views through the text
 * manager and turns them into WPF views via the editor adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  [ShellComponent]
  internal sealed class VsTextViewCollectorDevTen
  {
    /// <summary>
    /// The backing hash set keeps each view once, and EnsureGuarded routes changes through the
    /// threading reentrancy guard.
    /// </summary>
    [NotNull, Guard(Rgc.Reentrancy)]
    public readonly ICollectionEvents<IWpfTextView> VsTextViewsGuarded;

    private readonly Lifetime myLifetime;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;

    public VsTextViewCollectorDevTen(
      Lifetime lifetime, JetBrains.Util.Lazy.Lazy<IVsRunningDocumentTable> rdt, IThreading invocator,
      VsRunningDocumentTableEvents vsRunningDocumentTableEvents, VsTextManagerEvents vsTextManagerEvents,
      JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService,
      VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      JetBrains.Util.Lazy.Lazy<Microsoft.VisualStudio.TextManager.Interop.IVsTextManager> vsTextManager)
    {
      myLifetime = lifetime;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;

      VsTextViewsGuarded = new CollectionEvents<IWpfTextView>(
        lifetime, "VsTextViewSink.VsTextViewsGuarded", new JetHashSet<IWpfTextView>(), true).
        EnsureGuarded(invocator.ReentrancyGuard);

      // Closed handlers attached to views capture only this weak reference, so they do not keep
      // the collector alive.
      var weakSelf = new JetBrains.Util.WeakReference<VsTextViewCollectorDevTen>(this);
      Action fHarvestViews = () =>
        {
          // Except drops views already in the set, so a view found again in a later pass is
          // neither added twice nor given a second Closed handler.
          var fromRdt =
            GetCurrentVsViewsFromRdt(rdt, invocator, vsEditorAdaptersFactoryService, vsTextManager)
              .Except(VsTextViewsGuarded)
              .ToList();

          foreach (var view in fromRdt)
            AdviseViewClosedSafe(view, weakSelf);

          VsTextViewsGuarded.AddRange(fromRdt);
        };

      // Event-driven harvests are not run directly but handed to the synchronization's unguarded
      // callbacks under the key TmpHarvestViews.
      Action queueHarvest = () =>
        vsDocumentManagerSynchronization
          .UnguardedCallbacks
          .ExecuteOrQueueOrMerge(lifetime, "TmpHarvestViews", fHarvestViews);

      // The timed runs call the harvest directly on the invocator, independent of the two events
      // below.
      invocator
        .QueueRecurring(
          lifetime, "TmpHarvestViews", TimeSpan.FromSeconds(16), fHarvestViews);

      // A first harvest one second after construction picks up views that were already open.
      invocator
        .QueueAt(lifetime, "HarvestViewsInitial", TimeSpan.FromSeconds(1), fHarvestViews);

      vsRunningDocumentTableEvents
        .BeforeDocumentWindowShow.Advise(lifetime, queueHarvest);

      vsTextManagerEvents.RegisterView.Advise(lifetime, queueHarvest);
    }

    /// <summary>
    /// The handler reaches the collector only through the weak reference, so if the collector is
    /// gone the close is ignored. Any exception is logged rather than thrown back into the Closed
    /// event.
    /// </summary>
    private static void AdviseViewClosedSafe
      ([NotNull] IWpfTextView view, [NotNull] JetBrains.Util.WeakReference<VsTextViewCollectorDevTen> weakInstance)
    {
      if (view == null) throw new ArgumentNullException("view");
      if (weakInstance == null) throw new ArgumentNullException("weakInstance");

      view.Closed += delegate
        {
          try
          {
            var @this = weakInstance.Target;
            if (@this != null)
              @this.OnViewClosed(view);
          }
          catch (Exception e)
          {
            Logger.LogException(e);
          }
        };
    }

    private void OnViewClosed([NotNull] IWpfTextView view)
    {
      if (view == null) throw new ArgumentNullException("view");

      // After the lifetime ends nothing is removed; before that, removal goes through the same
      // unguarded callbacks under the key VsTextViewClosed.
      if (!myLifetime.IsTerminated)
        myVsDocumentManagerSynchronization
          .UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime, "VsTextViewClosed", () => VsTextViewsGuarded.Remove(view));
    }

    /// <summary>
    /// Enumerates every running document cookie and resolves its document data to a text buffer,
    /// skipping documents that yield none. It then collects each buffer's views and drops those for
    /// which the adapters give no WPF view.
    /// </summary>
    private static List<IWpfTextView> GetCurrentVsViewsFromRdt(
      JetBrains.Util.Lazy.Lazy<IVsRunningDocumentTable> rdt, IThreading invocator,
      JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService, JetBrains.Util.Lazy.Lazy<Microsoft.VisualStudio.TextManager.Interop.IVsTextManager> vsTextManager)
    {
      // Document data that is already a text buffer is used as is; a buffer provider is asked for
      // its buffer; anything else gives null.
      Func<object, Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer> fToTextBuffer = punk =>
        {
          if (punk is Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer)
            return (Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer)punk;

          var bufferProvider = (punk as Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider);
          if (bufferProvider == null)
            return null;

          Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textBuffer;
          bufferProvider.GetTextBuffer(out textBuffer);
          return textBuffer;
        };

      return rdt.Value
        .GetRunningDocumentsEnum()
        .SelectNotNull(doccookie => fToTextBuffer(rdt.Value.GetDocumentInfo_DocData(doccookie)))
        .SelectMany(buf => GetTextBufferTextViews(new IVsTextBuffer(buf), invocator, vsTextManager.Value))
        .SelectNotNull(view => vsEditorAdaptersFactoryService.Value.GetWpfTextView(view.RawNotNull))
        .ToList();
    }

    /// <summary>
    /// Must run on the dispatcher thread, as asserted. Any failure from the text manager is logged,
    /// and the method then returns an empty sequence.
    /// </summary>
    private static IEnumerable<IVsTextView> GetTextBufferTextViews(
      IVsTextBuffer textBuffer, IThreading invocator,
      Microsoft.VisualStudio.TextManager.Interop.IVsTextManager vsTextManager)
    {
      textBuffer.AssertNotNull();
      invocator.Dispatcher.AssertAccess();

      try
      {
        Microsoft.VisualStudio.TextManager.Interop.IVsEnumTextViews textViews;
        vsTextManager.EnumViews(textBuffer.RawNotNull, out textViews);
        if (textViews != null)
        {
          // GetCount overwrites viewsCount, the array is sized to it, and one Next call asks for
          // all of them; for example, a count of 2 gives a two-element array filled in one fetch.
          uint viewsCount = 1;
          textViews.GetCount(ref viewsCount);
          var rawViews = new Microsoft.VisualStudio.TextManager.Interop.IVsTextView[viewsCount];
          uint fetched = 1;
          textViews.Next(viewsCount, rawViews, ref fetched);
          return rawViews.Select(view => new IVsTextView(view));
        }
        return EmptyList<IVsTextView>.InstanceList;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return EmptyList<IVsTextView>.InstanceList;
      }
    }
  }
}
