/*
 * Shows a flow-laid-out group of radio buttons that share one Value property, with an optional
 * header shown either as a plain label or as a checkbox that gates the whole group. The
 * constructor runs Bind before InitControls. AddRadioButton then appends buttons, each bound to
 * Value in both directions, and AddComment and AddDependent attach extra controls to the most
 * recently added button. Every binding is kept through AddRef and disposed in Dispose. Unchecking
 * the checkbox drops Value to NothingSelectedValue and remembers the old value, so checking it
 * again can restore it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

#endregion

namespace JetBrains.UI.CommonControls
{
  public class RadioGroup<TValue> : SafeFlowLayoutPanel
  {
    /// <summary>
    /// Its CheckedVisuallyProperty drives whether the buttons are enabled, while its
    /// CheckedLogicallyProperty is bound both ways with Value.
    /// </summary>
    protected readonly CheckBoxDisabledNoCheck myCheckbox = new CheckBoxDisabledNoCheck();
    protected readonly Label myLabel =  new Label();

    /// <summary>
    /// Holds the values of all added buttons. It rejects duplicates, validates new Values and
    /// supplies the fallback when the checkbox is checked again.
    /// </summary>
    private readonly JetHashSet<TValue> myButtonValues = new JetHashSet<TValue>();
    private readonly List<IDisposable> myDisposables = new List<IDisposable>();
    /// <summary>
    /// Assigned in Bind. AddRadioButton depends on it already existing.
    /// </summary>
    private IProperty<bool> myPropertyButtonsEnabled;
    /// <summary>
    /// Stores Value at the moment the checkbox is unchecked.
    /// </summary>
    private TValue myValueBeforeDisabling;

    public readonly Property<bool> HasCheckbox = new Property<bool>("HasCheckbox", false);  
    public readonly Property<bool> IsEnabled = new Property<bool>("Enabled");
    public readonly Property<bool> IsVisible = new Property<bool>("IsVisible", true);

    public readonly Property<string> LabelText = new Property<string>("LabelText", "");
    /// <summary>
    /// Always accepted by Value, even though no button carries it. It means that no button is
    /// selected.
    /// </summary>
    public readonly Property<TValue> NothingSelectedValue = new Property<TValue>("NothingSelectedValue");
    public readonly Property<Padding> RadioButtonsAdditionalMargin = new Property<Padding>("RadioButtonsAdditionalMargin", new Padding(0));
    public readonly Property<TValue> Value = new Property<TValue>("Value");

    public RadioGroup()
    {
      // Bind has to run first because it creates myPropertyButtonsEnabled, which every
      // AddRadioButton call reads.
      Bind();
      InitControls();
    }

    public void AddComment([NotNull] Control control)
    {
      if (control == null) throw new ArgumentNullException("control");
      // Foreign radio buttons are refused because TryGetLastRadioButton treats any RadioButton
      // child as one of the group's own buttons.
      if (control is RadioButton) throw new InvalidOperationException("Only own radiobuttons are allowed in the controls.");
      var lastButton = TryGetLastRadioButton();
      if (lastButton == null) throw new InvalidOperationException("There are no buttons to add a comment for.");

      Controls.Add(control);
      // The comment control's Enabled state follows the last button's Enabled state in one
      // direction only.
      AddRef(new PropertyBinding<bool, bool>(WinFormsProperty.Create(lastButton, e => e.Enabled, true),
                                             WinFormsProperty.Create(control, e => e.Enabled, false),
                                             DataFlowDirection.FromSource));
    }

    public void AddDependent([NotNull] Control control)
    {
      if (control == null) throw new ArgumentNullException("control");
      if (control is RadioButton) throw new InvalidOperationException("Only own radiobuttons are allowed in the controls.");
      var lastButton = TryGetLastRadioButton();
      if (lastButton == null) throw new InvalidOperationException("There are no buttons to add a dependent control for.");

      Controls.Add(control);
      // The dependent control is enabled only while the last button is both enabled and checked.
      // For example, an enabled but unchecked button disables it.
      AddRef(new PropertyBinding<bool, bool>(CompositeProperty<bool, bool, bool>.Create(WinFormsProperty.Create(lastButton, e => e.Enabled, true),
                                                                                         WinFormsProperty.Create(lastButton, e => e.Checked, true),
                                                                                         (valueOne, valueTwo) => valueOne && valueTwo),
                                             WinFormsProperty.Create(control, e => e.Enabled, false),
                                             DataFlowDirection.FromSource));
    }

    public void AddRadioButton([NotNull] string text,
                               TValue value)
    {
      AddRadioButton(text, null, value);
    }

    public RadioButton AddRadioButton([NotNull] string text, [CanBeNull] Image image,
                                      TValue value)
    {
      if (text == null) throw new ArgumentNullException("text");
      // Each value may belong to only one button, because Value maps back to exactly one button.
      if (myButtonValues.Contains(value))
        throw new InvalidOperationException(string.Format("There is already a button with this value “{0}”.", value));
      myButtonValues.Add(value);

      var button = new RadioButton
                     {
                       TextImageRelation = TextImageRelation.ImageBeforeText,
                       Text = text,
                       Image = image,
                       ImageAlign = ContentAlignment.MiddleLeft,
                       Padding = image != null ? new Padding(0, 5, 0, 5) : Padding.Empty,
                       AutoSize = true,
                       UseMnemonic = true,
                       TextAlign = ContentAlignment.MiddleLeft,
                       FlatStyle = FlatStyle.Standard,
                       Dock = DockStyle.Fill
                     };

      // Value drives this button's Checked state, which is true exactly when Value equals the
      // button's value.
      AddRef(new PropertyBinding<TValue, bool>(Value, JetBrains.DataFlow.ManualProperty.Create("button.Checked", button.Checked, valueA => button.Checked = valueA), 
        valueA => Equals(value, valueA)));

      AddRef(myPropertyButtonsEnabled.FlowInto(JetBrains.DataFlow.ManualProperty.Create("button.Enabled", button.Enabled, valueA => button.Enabled = valueA)));

      // Checking this button sets Value to its value. Unchecking it returns the current Value
      // unchanged, because that uncheck comes from another button taking the selection.
      AddRef(new PropertyBinding<bool, TValue>(WinFormsProperty.Create(button, control => control.Checked, true),
                                               Value,
                                               valueA => valueA ? value : Value.Value));

      // The margin is the default radio margin plus the extra margin, added side by side. For
      // example, a default of 3 on every side plus Padding(10,0,0,0) gives a left margin of 13 and
      // 3 on the other sides.
      AddRef(new PropertyBinding<Padding, Padding>(RadioButtonsAdditionalMargin, JetBrains.DataFlow.ManualProperty.Create("button.Margin", button.Margin,
                                                             valueA =>
                                                             button.Margin = myDefaultRadioMargin + valueA), DataFlowDirection.FromSource));

      Controls.Add(button);

      return button;
    }

    protected void AddRef(IDisposable @ref)
    {
      myDisposables.Add(@ref);
    }

    private void Bind()
    {
      // The label and the checkbox both receive LabelText, but the visibility rules below show at
      // most one of them.
      AddRef(LabelText.FlowInto(myCheckbox.Text));
      AddRef(LabelText.FlowInto(JetBrains.DataFlow.ManualProperty.Create("Label.Text", myLabel.Text, value => myLabel.Text = value)));

      // The label shows when there is no checkbox and the text is non-empty. The checkbox shows
      // when HasCheckbox is true and the text is non-empty. Empty text hides both.
      var IfShouldShowLabel = CompositeProperty<bool, string, bool>.Create(HasCheckbox, LabelText, (valueOne, valueTwo) => !valueOne && !string.IsNullOrEmpty(valueTwo));
      var IfShouldShowCheckbox = CompositeProperty<bool, string, bool>.Create(HasCheckbox, LabelText, (valueOne, valueTwo) =>  valueOne && !string.IsNullOrEmpty(valueTwo));
      AddRef(IfShouldShowLabel.FlowInto(JetBrains.DataFlow.ManualProperty.Create("Label.Visible", myLabel.Visible, value => myLabel.Visible = value)));
      AddRef(IfShouldShowCheckbox.FlowInto(JetBrains.DataFlow.ManualProperty.Create("Checkbox.Visible", myCheckbox.Visible, value => myCheckbox.Visible = value)));

      // Buttons are enabled when the checkbox is hidden, or when it is visually checked. A hidden
      // checkbox therefore never disables them.
      myPropertyButtonsEnabled = CompositeProperty<bool, bool, bool>.Create(IfShouldShowCheckbox, myCheckbox.CheckedVisuallyProperty, (valueOne, valueTwo) => !valueOne || valueTwo);
      // The checkbox is logically checked exactly when Value differs from NothingSelectedValue.
      AddRef(new PropertyBinding<TValue, bool>(Value, myCheckbox.CheckedLogicallyProperty, valueA => !Equals(NothingSelectedValue.Value, valueA)));

      // On checking: keep Value if it is already a real selection. Otherwise restore the
      // remembered value if a button still carries it, otherwise use the first value the set
      // enumerates, and with no buttons at all fall through to NothingSelectedValue. On
      // unchecking, save Value first and then clear it.
      AddRef(new PropertyBinding<bool, TValue>(myCheckbox.CheckedLogicallyProperty, Value, value =>
                                                    {
                                                      if (value)
                                                      {
                                                        if (!Equals(Value.Value, NothingSelectedValue.Value)) return Value.Value;
                                                        if (!Equals(myValueBeforeDisabling, NothingSelectedValue.Value) && myButtonValues.Contains(myValueBeforeDisabling)) return myValueBeforeDisabling;
                                                        foreach (TValue foo in myButtonValues)
                                                          return foo;
                                                      }
                                                      else
                                                        myValueBeforeDisabling = Value.Value;
                                                      return NothingSelectedValue.Value;
                                                    }));

      // Runs before Value changes, so an unknown value throws and Value keeps its old content.
      // NothingSelectedValue always passes.
      Action<BeforePropertyChangedEventArgs<TValue>> checkSetValue = e =>
        {
          if (Equals(NothingSelectedValue.Value, e.New))
            return;
          if (!myButtonValues.Contains(e.New))
            throw new InvalidOperationException(string.Format("Cannot set the value “{0}” because there are no items with such a value.", e.New));
        };
      Value.BeforeChange.Advise(checkSetValue);

      // Each change of NothingSelectedValue is pushed into Value, which clears the selection.
      AddRef(new PropertyBinding<TValue, TValue>(NothingSelectedValue, Value, DataFlowDirection.FromSource));

      // IsEnabled and IsVisible mirror the panel's own Enabled and Visible in both directions.
      AddRef(new PropertyBinding<bool, bool>(WinFormsProperty.Create<Control, bool>(this, control => control.Enabled, true), IsEnabled, DataFlowDirection.Both));
      AddRef(new PropertyBinding<bool, bool>(WinFormsProperty.Create(this, control=>control.Visible, true), IsVisible, DataFlowDirection.Both));
    }

    private void InitControls()
    {
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      FlowDirection = FlowDirection.LeftToRight;
      Margin = new Padding(0);
      Padding = new Padding(0);

      myLabel.AutoSize = true;
      myLabel.TextAlign = ContentAlignment.MiddleLeft;
      myLabel.FlatStyle = FlatStyle.Standard;
      myLabel.Dock = DockStyle.Fill;
      myLabel.Margin = new Padding(0);
      // Adds 4 pixels above and below to the label's existing padding so its text lines up with
      // the buttons.
      myLabel.Padding += new Padding(0, 4, 0, 4);

      myCheckbox.AutoSize = true;
      myCheckbox.TextAlign = ContentAlignment.MiddleLeft;
      myCheckbox.FlatStyle = FlatStyle.Standard;
      myCheckbox.Dock = DockStyle.Fill;

      // The label and checkbox become the first children, so the buttons added later flow after
      // them from left to right.
      Controls.Add(myLabel);
      Controls.Add(myCheckbox);
    }

    private RadioButton TryGetLastRadioButton()
    {
      RadioButton lastButton = null;
      // Scans from the end so that the most recently added button is found. Returns null when
      // there are no buttons.
      for (int i = Controls.Count - 1; i >= 0; i--)
      {
        lastButton = Controls[i] as RadioButton;
        if (lastButton != null)
          break;
      }
      return lastButton;
    }

    protected override void Dispose(bool disposing)
    {
      // Bindings are disposed before the controls themselves are disposed. Clearing the list keeps
      // a second Dispose from disposing them again.
      foreach (IDisposable disposable in myDisposables)
        disposable.Dispose();
      myDisposables.Clear();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Read once from a fresh RadioButton and used as the base to which
    /// RadioButtonsAdditionalMargin is added.
    /// </summary>
    private static readonly Padding myDefaultRadioMargin = new RadioButton().Margin;
  }
}
