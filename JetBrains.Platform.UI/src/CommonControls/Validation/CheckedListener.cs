/*
 * Reports changes of a control's checked state by finding an event named CheckedChanged through
 * reflection and subscribing to it. This lets it work with any control type that declares such an
 * event, without naming the type. The nested provider's IsAvailable uses the same lookup the
 * constructor relies on.
 */
using System;
using System.Windows.Forms;
using JetBrains.DataFlow;
using EventArgs = System.EventArgs;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  /// Listens for CheckedChanged event.
  /// </summary>
  class CheckedListener : IControlListener
  {
    readonly Control myControl;

    public CheckedListener(Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");
      
      myControl = control;
      // The lookup returns null when the control's runtime type has no public CheckedChanged
      // event, and construction then fails with ArgumentNullException.
      var checkedChangedEvent = GetCheckedChangedEvent(control);
      if (checkedChangedEvent == null)
        throw new ArgumentNullException("checkedChangedEvent");
      
      // The handler is bound through the EventInfo because the static type Control has no
      // CheckedChanged member.
      checkedChangedEvent.AddEventHandler(myControl, new EventHandler(CheckedChanged));
    }

    static System.Reflection.EventInfo GetCheckedChangedEvent(Control control)
    {
      return control.GetType().GetEvent("CheckedChanged");
    }

    public Control Control { get { return myControl;}}

    void CheckedChanged(object sender, System.EventArgs e)
    {
      if (ControlStateChanged != null)
        ControlStateChanged(this, new EventArgs<IControlListener>(this));
    }
        
    public event EventHandler<EventArgs<IControlListener>> ControlStateChanged;

    /// <returns><c>true</c> if class can react to changes in <paramref name="control"/></returns>
    public static bool IsApplicable(Control control)
    {
      // True exactly when the constructor's lookup would succeed, for example for a CheckBox or
      // RadioButton, which both declare CheckedChanged.
      return GetCheckedChangedEvent(control) != null;
    }

    /// <summary>
    /// <see cref="CheckedListener"/> instances provider.
    /// </summary>
    public class Provider : IControlListenerProvider
    {
      public IControlListener CreateListener(Control control)
      {
        return new CheckedListener(control);
      }

      public bool IsAvailable(Control control)
      {
        return CheckedListener.IsApplicable(control);
      }
    }
  }
}
