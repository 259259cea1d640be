/*
 * Defers focused-node notifications while arrow keys drive navigation. Focus changes outside an
 * arrow press call the callback at once. During a press they only set a flag, and a 120 ms Windows
 * Forms timer fires the callback once after the keys go quiet. The handlers are attached in the
 * constructor and removed in Dispose.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraTreeList;

namespace JetBrains.UI.TreeView
{
  public class FocusedNodeWatcher
  {
    /// <summary>
    /// The delay is in milliseconds. Each arrow KeyDown or KeyUp restarts it, so auto-repeat while
    /// a key is held keeps postponing the tick.
    /// </summary>
    private const int TIMER_DELAY = 120;
    private readonly TreeModelView myView;
    private readonly Action myOnFocusedNodeChanged;
    /// <summary>
    /// Set from an arrow KeyDown until the next timer tick; while it is set, focus changes are only
    /// recorded.
    /// </summary>
    private bool myInKeyPress;
    /// <summary>
    /// Cleared on each arrow KeyDown and set by focus changes during a press. It is also set by
    /// every arrow KeyUp.
    /// </summary>
    private bool myFocusedNodeChanged;
    private readonly Timer myTimer;

    public FocusedNodeWatcher(TreeModelView view, Action onFocusedNodeChanged)
    {
      myView = view;
      myOnFocusedNodeChanged = onFocusedNodeChanged;

      // A Windows Forms timer raises Tick on the UI thread, so the handlers and the callback share
      // these fields without locking.
      myTimer = new Timer {Enabled = false, Interval = TIMER_DELAY};
      myTimer.Tick += HandleTimerTick;

      Init();
    }

    private void OnFocusedNodeChanged()
    {
      myOnFocusedNodeChanged();
    }

    private void Init()
    {
      // The view is cast to Control to reach its key events; the cast throws if the view is not a
      // Control.
      myView.FocusedNodeChanged += HandleFocusedNodeChanged;
      ((Control) myView).KeyDown += HandleKeyDown;
      ((Control) myView).KeyUp += HandleKeyUp;
    }

    public void Dispose()
    {
      myView.FocusedNodeChanged -= HandleFocusedNodeChanged;
      ((Control) myView).KeyDown -= HandleKeyDown;
      ((Control) myView).KeyUp -= HandleKeyUp;
    }

    private void HandleFocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e)
    {
      if (!myInKeyPress)
      {
        OnFocusedNodeChanged();
      }
      else
      {
        myFocusedNodeChanged = true;
      }
    }

    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
      if (IsArrowKey(e.KeyCode))
      {
        StartTimer();
        myInKeyPress = true;
        // Auto-repeat KeyDowns reset this flag, so only focus changes after the latest repeat are
        // remembered.
        myFocusedNodeChanged = false;
      }
    }

    private void HandleKeyUp(object sender, KeyEventArgs e)
    {
      if (IsArrowKey(e.KeyCode))
      {
        StopTimer();
        StartTimer();
        // The flag is set on every arrow release, so the callback fires once after the delay even
        // if no focus change was recorded.
        myFocusedNodeChanged = true;
      }
    }

    private void HandleTimerTick(object sender, EventArgs e)
    {
      // The timer is stopped first so that each burst of keys yields a single callback. Clearing
      // myInKeyPress lets later focus changes notify immediately.
      StopTimer();

      myInKeyPress = false;

      if (myFocusedNodeChanged)
        OnFocusedNodeChanged();
    }

    private static bool IsArrowKey(Keys key)
    {
      switch (key)
      {
        case Keys.Up:
        case Keys.Down:
        case Keys.Left:
        case Keys.Right:
          return true;
      }

      return false;
    }

    private void StartTimer()
    {
      // Disabling before enabling restarts the countdown from zero, rather than continuing a
      // running one.
      StopTimer();
      myTimer.Enabled = true;
    }

    private void StopTimer()
    {
      myTimer.Enabled = false;
    }
  }
}
