/*
 * Relays the text manager's view-registration and user-preference callbacks as data-flow signals.
 * The constructor creates the three signals and ties them to the lifetime. It then connects a Sink
 * to the text manager's connection point and adds that connection to the lifetime as well. The
 * Sink wraps each raw view in the shim IVsTextView type before firing, and it logs subscriber
 * exceptions so they stay inside the callback.
 */
#region Using Directives

using System;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Infra;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;

#endregion

namespace JetBrains.VsIntegration.Interop.Events
{
  [ShellComponent]
  public class VsTextManagerEvents
  {
    #region public data

    public readonly ISignal<IVsTextView> RegisterView;
    public readonly ISignal<IVsTextView> UnregisterView;
    public readonly ISimpleSignal UserPreferencesChanged;

    #endregion

    #region impl

    private class Sink : IVsTextManagerEvents
    {
      #region data

      private readonly VsTextManagerEvents _owner;

      #endregion

      #region ctor

      public Sink(VsTextManagerEvents owner)
      {
        _owner = owner;
      }

      #endregion

      #region IVsTextManagerEvents Members

      /// <summary>
      /// Marker type registration is not relayed, and no signal exists for it.
      /// </summary>
      void IVsTextManagerEvents.OnRegisterMarkerType(int iMarkerType)
      {
        // nothing
      }

      void IVsTextManagerEvents.OnRegisterView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView)
      {
        try
        {
          _owner.RegisterView.Fire(new IVsTextView(pView));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }

      void IVsTextManagerEvents.OnUnregisterView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView)
      {
        try
        {
          _owner.UnregisterView.Fire(new IVsTextView(pView));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }

      /// <summary>
      /// The preference arrays are dropped, so subscribers only learn that something changed and
      /// must read any settings they need themselves.
      /// </summary>
      void IVsTextManagerEvents.OnUserPreferencesChanged(VIEWPREFERENCES[] pViewPrefs, FRAMEPREFERENCES[] pFramePrefs, LANGPREFERENCES[] pLangPrefs, FONTCOLORPREFERENCES[] pColorPrefs)
      {
        try
        {
          _owner.UserPreferencesChanged.Fire();
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }

      #endregion
    }

    #endregion

    #region ctor

    public VsTextManagerEvents(Lifetime lifetime, IVsTextManager vsTextManager, IThreading threading)
    {
      RegisterView = new Signal<IVsTextView>("RegisterView");
      UnregisterView = new Signal<IVsTextView>("UnregisterView");
      UserPreferencesChanged = new SimpleSignal("UserPreferencesChanged");

      lifetime.Add(RegisterView, UnregisterView, UserPreferencesChanged);

      // The Sink is created only after the signals are assigned because its callbacks fire them.
      // The cast assumes the text manager object implements IConnectionPointContainer and throws
      // InvalidCastException if it does not.
      lifetime.Add(ConnectionPointVsCookie<IVsTextManagerEvents>.CreateSingleThreaded((IConnectionPointContainer) vsTextManager, new Sink(this), threading));
    }

    #endregion
  }
}
