/*
 * Turns a WinForms control's TextChanged event into the validation framework's ControlStateChanged
 * event, passing the listener itself as the payload so subscribers can tell which listener fired.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.dataStructures;

namespace JetBrains.CommonControls.Validation
{
  internal class TextListener : IControlListener
  {
    [NotNull] private readonly Control myControl;

    public TextListener([NotNull] Control control)
    {
      if (control == null)
      {
        throw new ArgumentNullException("control");
      }
      myControl = control;
      // Hooked at construction, so every text change from then on is reported for as long as this
      // listener exists.
      myControl.TextChanged += MyControl_OnTextChanged;
    }

    private void MyControl_OnTextChanged(object sender, EventArgs e)
    {
      // With no subscribers the text change is simply dropped.
      if (ControlStateChanged != null)
      {
        ControlStateChanged(this, new EventArgs<IControlListener>(this));
      }
    }

    public event EventHandler<EventArgs<IControlListener>> ControlStateChanged;

    public Control Control
    {
      get { return myControl; }
    }
  }
}
