/*
 * Keeps a process-wide readonly flag telling whether desktop composition is enabled. A hidden
 * native window listens for a change notification and fires a signal, which triggers a fresh
 * query. The constructor also queries once at start. Only this class holds the token needed to
 * write the flag.
 */
#region using

using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

#endregion

namespace JetBrains.UI.Avalon.Interop
{
  [ShellComponent]
  public class DwmStatus
  {
    /// <summary>
    /// Static, so every DwmStatus instance and every reader share one value; writing requires
    /// ReadonlyToken.Value.
    /// </summary>
    public static readonly Property<bool> IsDwmCompositionEnabled = new Property<bool>("IsDwmCompositionEnabled").EnsureReadonly(ReadonlyToken.Value);

    public DwmStatus(Lifetime lifetime)
    {
      // Subscribes before the first query, so a change that arrives right after startup still
      // triggers another update.
      new MessageWindow(lifetime).DwmCompositionChanged.Advise(lifetime, UpdateIsDwmCompositionEnabled);

      UpdateIsDwmCompositionEnabled();
    }

    public DwmStatus(bool noop)
    {
      // for test
    }


    private static void UpdateIsDwmCompositionEnabled()
    {
      try
      {
        // The && chain short-circuits, so DwmIsCompositionEnabled is only called on NT version 6.0
        // or later; on any other system the flag becomes false.
        IsDwmCompositionEnabled.SetValue((Environment.OSVersion.Platform == PlatformID.Win32NT) && (Environment.OSVersion.Version >= new Version(6, 0)) && Win32Declarations.DwmIsCompositionEnabled(), ReadonlyToken.Value);
      }
      catch (Exception ex)
      {
        // On failure the exception is logged and the flag keeps its previous value.
        Logger.LogException(ex);
      }
    }
    

    private static class ReadonlyToken
    {
      public static readonly DataFlow.StandardPreconditions.ReadonlyToken Value = new DataFlow.StandardPreconditions.ReadonlyToken("DWM Status Monitor");
    }

    private class MessageWindow : NativeWindow
    {
      public readonly SimpleSignal DwmCompositionChanged;

      public MessageWindow(Lifetime lifetime)
      {
        this.DwmCompositionChanged = new SimpleSignal(lifetime, "WM_DWMCOMPOSITIONCHANGED");

        // The handle is created at once and released when the lifetime ends; the signal is bound
        // to the same lifetime.
        lifetime.AddBracket(
          delegate
          {
            this.CreateHandle(new CreateParams
            {
              Caption = "DWM Status Monitor Message-Only Window",
              Style = unchecked((int)0x80000000L),
              Parent = IntPtr.Zero,
              ExStyle = 0x00000080
            });
          },
          () => this.ReleaseHandle());
      }

      protected override void WndProc(ref Message m)
      {
        // Message 798 fires the signal, and every message, including that one, still goes on to
        // the default processing.
        if (m.Msg == 798)
          this.DwmCompositionChanged.Fire();

        base.WndProc(ref m);
      }
    }
  }
}
