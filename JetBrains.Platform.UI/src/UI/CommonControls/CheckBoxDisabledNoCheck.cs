/*
 * A check box whose shown tick is forced off while it is disabled, while its logical checked value
 * is kept and comes back when it is enabled again. Logical state, visual state, enabled state,
 * visibility and text are exposed as data-flow properties. Text and visibility are bound both ways
 * to the control.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.CommonControls
{
  public class CheckBoxDisabledNoCheck : CheckBox
  {
    public readonly Property<bool> CheckedLogicallyProperty = new Property<bool>("CheckedLogically", false);
    public readonly Property<bool> CheckedVisuallyProperty = new Property<bool>("CheckedVisually", false);
    public readonly Property<bool> IsEnabled = new Property<bool>("IsEnabled", true);
    public readonly Property<bool> IsVisible = new Property<bool>("IsVisible", true);
    public readonly Property<string> Text = new Property<string>("Text");
    private readonly Property<bool> myFakeChange = new Property<bool>("FakeChange", false);

    public CheckBoxDisabledNoCheck([NotNull] string text)
    {
      if (text == null)
        throw new ArgumentNullException("text");
      CheckedLogicallyProperty.Change.Advise(UpdateCheckedProperty);
      IsEnabled.Change.Advise_HasNew(args => Enabled = args.New);
      AutoSize = true;
      // The cast reaches Control.Text, which this class's Text property field hides.
      new PropertyBinding<string, string>(WinFormsProperty.Create<Control, string>((Control) this, @_ => @_.Text, true),
        Text, DataFlowDirection.Both);
      new PropertyBinding<bool, bool>(WinFormsProperty.Create<CheckBoxDisabledNoCheck, bool>(this, @_ => @_.Visible, true),
        IsVisible, DataFlowDirection.Both);

      Text.Value = text;
    }

    public CheckBoxDisabledNoCheck()
      : this("")
    {
    }

    public bool CheckedLogically
    {
      get { return CheckedLogicallyProperty.Value; }
      set { CheckedLogicallyProperty.Value = value; }
    }

    public bool CheckedVisually
    {
      get { return CheckedVisuallyProperty.Value; }
    }

    private void UpdateCheckedProperty()
    {
      // Holding myFakeChange true while Checked is assigned stops OnCheckedChanged from copying
      // the forced visual value back into CheckedLogically.
      using (myFakeChange.PushValue(true))
      {
        Checked = CheckedLogically && Enabled;
      }
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
      base.OnCheckedChanged(e);
      if (!myFakeChange.Value)
        CheckedLogically = Checked;
      CheckedVisuallyProperty.SetValue(Checked);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
      base.OnEnabledChanged(e);
      IsEnabled.Value = Enabled;
      // Reapplies the logical value: disabling a logically checked box clears the tick, and
      // enabling it again restores the tick.
      UpdateCheckedProperty();
    }
  }
}
