/*
 * Turns a Visual Studio window frame's notification callbacks into two signals, OnShow and
 * OnClose, for the span of a lifetime. The constructor creates the signals, hands them to the
 * lifetime, and advises the frame with a private Sink under that same lifetime. The Sink forwards
 * show and close callbacks from both the older notify interface and the version-3 one into those
 * signals. It answers E_NOTIMPL for move, size and dockable changes.
 */
using System;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using FRAMESHOW2 = Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW2;

namespace JetBrains.VsIntegration.Interop.Events
{
    public class IVsWindowFrameNotify
    {
        private readonly Lifetime myLifetime;

        public readonly Shim.Shell.IVsWindowFrame Frame;

        [NotNull] public readonly ISignal<InOutEventArgs<FRAMECLOSE, FRAMECLOSE>> OnClose;
        [NotNull] public readonly ISignal<EventArgs<FRAMESHOW2>> OnShow;

      public IVsWindowFrameNotify([NotNull] Lifetime lifetime, Shim.Shell.IVsWindowFrame frame)
      {
        OnClose = new Signal<InOutEventArgs<FRAMECLOSE, FRAMECLOSE>>("OnClose");
        OnShow = new Signal<EventArgs<FRAMESHOW2>>("OnShow");
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        // The frame is a shim value, so absence is tested with IsNull rather than a null
        // comparison.
        if (frame.IsNull) throw new ArgumentNullException("frame");

        myLifetime = lifetime;
        Frame = frame;

        myLifetime.Add(OnShow, OnClose);

        // The Sink keeps a reference back to this object so its callbacks can reach the signals.
        Frame.AdviseInternal(myLifetime, new Sink(this));
      }

      /// <summary>
      /// Implements both notify interfaces so show and close reach the same signals whichever
      /// interface the shell calls.
      /// </summary>
      private class Sink : Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify, IVsWindowFrameNotify3
      {
        private readonly IVsWindowFrameNotify myOwner;

        public Sink([JetBrains.Annotations.NotNull] IVsWindowFrameNotify owner)
        {
          if (owner == null) throw new ArgumentNullException("owner");
          myOwner = owner;
        }

        /// <summary>
        /// Callbacks nobody subscribes to report E_NOTIMPL rather than S_OK.
        /// </summary>
        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify.OnDockableChange(int fDockable)
        {
          return VSConstants.E_NOTIMPL;
        }

        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify.OnMove()
        {
          return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Logger.Catch keeps a throwing subscriber from escaping into the shell, and S_OK is
        /// returned either way.
        /// </summary>
        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify.OnShow(int fShow)
        {
          // no return value required
          Logger.Catch(() => myOwner.OnShow.Fire(new EventArgs<FRAMESHOW2>((FRAMESHOW2)fShow)));
          return VSConstants.S_OK;
        }

        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify.OnSize()
        {
          return VSConstants.E_NOTIMPL;
        }

        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify3.OnClose(ref uint pgrfSaveOptions)
        {
          try
          {
            // In and Out both start as the incoming save options, so a handler that leaves Out
            // alone keeps them unchanged. Whatever Out holds afterwards is written back through
            // the ref parameter.
            var e = new InOutEventArgs<FRAMECLOSE, FRAMECLOSE>((FRAMECLOSE)pgrfSaveOptions, (FRAMECLOSE)pgrfSaveOptions);
            myOwner.OnClose.Fire(e);
            pgrfSaveOptions = (uint) e.Out;
          }
          catch (Exception x)
          {
            Logger.LogException(x);  // avoid crashing VS for any exception happening in our handler
          }

          // If a handler throws before the write-back, the caller's save options stay as they came
          // in. The call still reports S_OK.
          return VSConstants.S_OK;
        }

        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify3.OnDockableChange(int fDockable, int x, int y, int w, int h)
        {
          return VSConstants.E_NOTIMPL;
        }

        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify3.OnMove(int x, int y, int w, int h)
        {
          return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Mirrors the older OnShow, so subscribers see one signal regardless of which interface
        /// delivered the call.
        /// </summary>
        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify3.OnShow(int fShow)
        {
          // no return value required
          Logger.Catch(() => myOwner.OnShow.Fire(new EventArgs<FRAMESHOW2>((FRAMESHOW2)fShow)));
          return VSConstants.S_OK;
        }

        int Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify3.OnSize(int x, int y, int w, int h)
        {
          return VSConstants.E_NOTIMPL;
        }

      }
    }
}
