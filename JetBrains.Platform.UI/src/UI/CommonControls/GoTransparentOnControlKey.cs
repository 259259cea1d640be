using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Interop.WinApi;
using static JetBrains.UI.Options.Helpers.Controls;

namespace JetBrains.UI.CommonControls
{
  /// <summary>Modifies the transparency behavior of the specified window, so that the window becomes transparent when holding down the [CTRL] key and returns to normal when it's up again.
  /// This is useful for popup dialogs that will go transparent so the user can accidentally not leave a once-popped-up dialog there when browsing other parts of a large design window, and the dialog doesn't have enough screen real estate to allow it to be moved a little to the side all the time.
  /// The behavior is meant to discurage the user from leaving such dialogs there for too long while still being useable and accessible at all times.</summary>
  public class GoTransparentOnControlKey
  {
    /// <summary>
    /// The Ctrl key has to stay down this long before the window fades, so short Ctrl chords do not
    /// make it flash.
    /// </summary>
    internal static readonly TimeSpan IntervalControlKeyDownGracePeriod =
      TimeSpan.FromSeconds(0.3);

    internal static readonly TimeSpan IntervalPollForKeyboard =
      TimeSpan.FromSeconds(0.1); // 1/10 second

    /// <summary>
    /// Opacity while faded; 0.2 of full alpha is 51 out of 255.
    /// </summary>
    internal static readonly double OpacityFactorWhenTransparent = 0.2; // 80% transparent

    /// <summary>Modifies the transparency behavior of the window to which the specified object is bound on construction, so that the window becomes transparent when holding down the [CTRL] key and returns to normal when it's up again.</summary>
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute",
      Justification = "lambda expression is performed later")]
    public GoTransparentOnControlKey([NotNull] Lifetime lifetime, [NotNull] IWin32Window window,
      [NotNull] IThreading invocator)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (window == null) throw new ArgumentNullException("window");
      if (invocator == null) throw new ArgumentNullException("invocator");

      unsafe
      {
        Init(lifetime, (void*)window.Handle, invocator);
      }
    }

    /// <summary>Modifies the transparency behavior of the window to specified by the handle, so that the window becomes transparent when holding down the [CTRL] key and returns to normal when it's up again.</summary>
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute",
      Justification = "lambda expression is performed later")]
    public unsafe GoTransparentOnControlKey([NotNull] Lifetime lifetime, [NotNull] void* hwnd,
      [NotNull] IThreading invocator)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      // A zero handle is rejected here already, and Init checks again because both constructors
      // reach it.
      if (hwnd == (void*)IntPtr.Zero) throw new ArgumentNullException("hwnd");
      if (invocator == null) throw new ArgumentNullException("invocator");

      Init(lifetime, hwnd, invocator);
    }

    private static bool IsCtrlKeyDownNow()
    {
      // see
      // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/userinput/keyboardinput/aboutkeyboardinput.asp
      // for GetKeyState usage

      return User32Dll.GetKeyState((int)Keys.ControlKey) < 0;
    }

    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute",
      Justification =
        "The codeblock used in the lambda expression is evaluated immediately, but ReSharper doesn't see this.")]
    private static unsafe void Init([NotNull] Lifetime lifetime, void* hwnd, [NotNull] IThreading invocator)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (hwnd == (void*)IntPtr.Zero)
        throw new ArgumentNullException("hwnd", "The window handle is Null.");
      if (invocator == null) throw new ArgumentNullException("invocator");
      // A stale handle is reported with its hex value instead of failing later inside the Win32
      // calls.
      if (User32Dll.IsWindow(hwnd) == 0)
        throw new ArgumentOutOfRangeException("hwnd", StringUtil.ToHexString((IntPtr)hwnd),
          "The window handle does not represent a valid window.");

      // If we are on a platform that doesn't support layered windows
      // like Windows 95, Windows 98, and Windows Me, exit immediatly.
      if (!OSFeature.Feature.IsPresent(OSFeature.LayeredWindows))
        return;

      IProperty<bool> IsCtrlKeyDown = new Property<bool>(lifetime, "IsCtrlKeyDown");
      IProperty<bool> IsShouldBeTransparent = new Property<bool>(lifetime, "IsShouldBeTransparent");

      Action ctrlKeyMonitor = () => { IsCtrlKeyDown.Value = IsCtrlKeyDownNow(); };
      invocator.QueueRecurring(lifetime, "GoTransparentOnControlKey.KeyboardMonitor", IntervalPollForKeyboard,
        ctrlKeyMonitor);

      // Need to perform this immediately since we want to check the initial state, not a delayed event.
      ctrlKeyMonitor();

      // Stays false while Ctrl is held from the start, so a Ctrl already down when the popup opens
      // never fades it; a release must be seen first.
      IProperty<bool> IsCtrlKeyEverSeenReleased = new Property<bool>(lifetime, "IsCtrlKeyEverSeenReleased");

      IsCtrlKeyDown.Change.Advise_HasNew(lifetime, args =>
        {
          if (args.New == false)
          {
            IsCtrlKeyEverSeenReleased.Value = true;
          }
        });

      // Passes "Ctrl down AND released at least once" into IsShouldBeTransparent only after the
      // grace period.
      var timerCtrlKeyDownGracePeriod = new PropertyBindingDeferred<bool>(lifetime,
        PropertyBinding.CreateAnd(lifetime, IsCtrlKeyDown, IsCtrlKeyEverSeenReleased),
        IsShouldBeTransparent, IntervalControlKeyDownGracePeriod);

      // On release the deferred value is committed at once, so the window becomes opaque again
      // without waiting.
      IsCtrlKeyDown.Change.Advise_FallingFront(lifetime, timerCtrlKeyDownGracePeriod.IncomingCommit.Fire);

      IProperty<double> OpacityDesired = new Property<double>(lifetime, "OpacityDesired", 1.0);
      IsShouldBeTransparent.FlowInto(lifetime, OpacityDesired, isTransparent => isTransparent
        ? OpacityFactorWhenTransparent
        : 1.0 /* 100% show (man op) */);

      IProperty<double> OpacityActual = new Property<double>(lifetime, "OpacityActual", 1.0);
      // Every 50 ms the opacity moves 40% of the way left to the target, e.g. 1.0 → 0.68 → 0.488,
      // and snaps to the target once a step would be under 0.01.
      var timerTransparencyStep = new JetBrains.UI.Options.Helpers.Controls.Timer(lifetime, TimeSpan.FromMilliseconds(50.0));
      // Any change of target restarts the step timer; the timer turns itself off when the target
      // is reached.
      OpacityDesired.Change.Advise(lifetime, () => { timerTransparencyStep.IsEnabled.Value = true; });
      timerTransparencyStep.Tick.Advise(lifetime, () =>
        {
          double diff = OpacityDesired.Value - OpacityActual.Value;
          double step = diff * 0.4; // the higher number is the faster the transition
          if (Math.Abs(step) >= 0.01)
          {
            OpacityActual.Value += step;
          }
          else
          {
            OpacityActual.Value = OpacityDesired.Value;
            timerTransparencyStep.IsEnabled.Value = false;
          }
        });

      bool isLayeredAttributeSet = false;
      Action<PropertyChangedEventArgs<double>> layeredAttributesChanged = args =>
        {
          // A change without a new value is treated as full opacity.
          double newOpacity = args.HasNew
            ? args.New
            : 1.0;
          if (!isLayeredAttributeSet)
          {
            // Should be done only once (double or more times does not have much performance penalties, but still not perfect paying throw, e.g. special empty check within the method would do the job of skipping on SetWindowLong, but OK).
            isLayeredAttributeSet = true;
            // WS_EX_LAYERED must be set before SetLayeredWindowAttributes has any effect; it is
            // only set on the first change, so an untouched window keeps its style.
            User32Dll.Helpers.SetWindowExStyle(hwnd, WindowExStyles.WS_EX_LAYERED, true);
          }

          // Opacity 0..1 maps to alpha 0..255, e.g. 0.2 gives 51.
          User32Dll.SetLayeredWindowAttributes(hwnd, 0 /* crKey */, (byte)(newOpacity * 255.0),
            SetLayeredWindowAttributesFlags.LWA_ALPHA);
        };
      OpacityActual.Change.Advise(lifetime, layeredAttributesChanged);
    }
  }
}
