/*
 * Turns Visual Studio's idle time into firings of the application's idle signal. The constructor
 * registers this object with the OLE component manager, asking for both one-off and periodic idle
 * time. It revokes the registration when the lifetime ends, using the token that registration
 * wrote. FDoIdle is the only callback that does work; the other IOleComponent members return fixed
 * answers or do nothing.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.IDE {
  [ShellComponent]
  public class VsOnIdle : IOleComponent {
    private readonly ApplicationIdleEvent myApplicationIdleEvent;

    public VsOnIdle([NotNull] Lifetime lifetime, [NotNull] IOleComponentManager oleComponentManager,
      [NotNull] ApplicationIdleEvent applicationIdleEvent) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (oleComponentManager == null) throw new ArgumentNullException("oleComponentManager");
      if (applicationIdleEvent == null) throw new ArgumentNullException("applicationIdleEvent");
      myApplicationIdleEvent = applicationIdleEvent;
      var crinfo = new OLECRINFO[1];
      crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
      // Asks for idle calls both once and repeatedly at uIdleTimeInterval while the host stays
      // idle.
      crinfo[0].grfcrf = (uint)
        (_OLECRF.olecrfNeedIdleTime |
         _OLECRF.olecrfNeedPeriodicIdleTime);
      crinfo[0].grfcadvf = (uint)
        (_OLECADVF.olecadvfModal |
         _OLECADVF.olecadvfRedrawOff |
         _OLECADVF.olecadvfWarningsOff);
      crinfo[0].uIdleTimeInterval = 1000; // In ms. 
      uint token = 0;
      // The registration lambda writes token, and the revoke lambda reads that same captured
      // variable.
      lifetime.AddBracket(() => oleComponentManager.FRegisterComponent(this, crinfo, out token),
        () => oleComponentManager.FRevokeComponent(token));
    }

    int IOleComponent.FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked) {
      // Nonzero lets the message loop keep running.
      return 1;
    }

    int IOleComponent.FDoIdle(uint grfidlef) {
      myApplicationIdleEvent.Idle.Fire();
      // Returning 0 reports that no more idle time is needed for this pass.
      return 0;
    }

    int IOleComponent.FPreTranslateMessage(MSG[] pMsg) {
      return 0;
    }

    int IOleComponent.FQueryTerminate(int fPromptUser) {
      // Nonzero agrees to termination.
      return 1;
    }

    int IOleComponent.FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam) {
      return 1;
    }

    IntPtr IOleComponent.HwndGetWindow(uint dwWhich, uint dwReserved) {
      return IntPtr.Zero;
    }

    void IOleComponent.OnActivationChange(IOleComponent pic, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating,
      OLECHOSTINFO[] pchostinfo, uint dwReserved) {}

    void IOleComponent.OnAppActivate(int fActive, uint dwOtherThreadID) {}

    void IOleComponent.OnEnterState(uint uStateID, int fEnter) {}

    void IOleComponent.OnLoseActivation() {}

    void IOleComponent.Terminate() {}
  }
}
