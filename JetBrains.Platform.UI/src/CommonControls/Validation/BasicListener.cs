/*
 * Reports state changes of a Windows Forms control to validation code. The constructor subscribes
 * to the control's text, enabled and visible change events, and each of them raises
 * ControlStateChanged with this listener as the payload. The nested provider accepts every
 * control, so this listener can serve any control type.
 */
using System;
using System.Windows.Forms;
using JetBrains.DataFlow;
using EventArgs = System.EventArgs;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  /// Basic view state listener.
  /// </summary>
  internal class BasicListener : IControlListener
  {
    private readonly Control myControl;

    /// <summary>
    /// Throws on null before subscribing, so the three handlers are only ever attached to a real
    /// control.
    /// </summary>
    public BasicListener(Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      myControl = control;
      myControl.TextChanged += ImportantPropertyChanged;
      myControl.EnabledChanged += ImportantPropertyChanged;
      myControl.VisibleChanged += ImportantPropertyChanged;
    }

    private void ImportantPropertyChanged(object sender, System.EventArgs e)
    {
      // Null when nobody has subscribed, so the check avoids invoking an empty event.
      if (ControlStateChanged != null)
        ControlStateChanged(this, new EventArgs<IControlListener>(this));
    }

    public Control Control
    {
      get { return myControl; }
    }

    public event EventHandler<EventArgs<IControlListener>> ControlStateChanged;

    /// <summary>
    /// <see cref="BasicListener"/> instances provider.
    /// </summary>
    public class Provider : IControlListenerProvider
    {
      public IControlListener CreateListener(Control control)
      {
        return new BasicListener(control);
      }

      /// <summary>
      /// Returns true for any control, so this provider never rules one out.
      /// </summary>
      public bool IsAvailable(Control control)
      {
        return true;
      }
    }
  }
}
