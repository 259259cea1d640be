/*
 * Holds the state of a whole radio group as lifetime-bound properties for the radio group view to
 * bind to. These cover the label, the check box's logical and visual checked state, visibility
 * flags for label and check box, an indent, the panel orientation, and the list of per-button view
 * models. The constructor validates its arguments, keeps the caller's label property, and creates
 * the rest with default values. Callers fill the list and set the values afterwards.
 */
using System.ComponentModel;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.Controls
{
  public class RadioGroupViewModel : AAutomation, IRadioGroupViewModel, INotifyPropertyChanged
  {
    public RadioGroupViewModel([NotNull] Lifetime lifetime, [NotNull] IProperty<RichText.RichText> labelText)
    {
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      if (labelText == null) throw new System.ArgumentNullException("labelText");

      // The caller's property object is kept as is, so later edits to that property show up in the
      // bound label.
      Label = labelText;
      RadioButtonViewModels = new ListEvents<IRadioGroupButtonViewModel>(lifetime, "RadioButtonViewModels");
      IsCheckBoxCheckedLogically = new Property<bool>(lifetime, "IsCheckBoxCheckedLogically");
      IsCheckBoxCheckedVisually = new Property<bool>(lifetime, "IsCheckBoxCheckedVisually");
      IndentRadioButtons = new Property<double>(lifetime, "IndentRadioButtons");
      IsCheckBoxVisible = new Property<bool>(lifetime, "IsCheckBoxVisible");
      IsLabelVisible = new Property<bool>(lifetime, "IsLabelVisible");
      PanelOrientation = new Property<Orientation>(lifetime, "PanelOrientation");
    }

    public IListEvents<IRadioGroupButtonViewModel> RadioButtonViewModels { get; private set; }
    public IProperty<RichText.RichText> Label { get; private set; }
    public IProperty<bool> IsCheckBoxCheckedLogically { get; private set; }
    /// <summary>
    /// The view writes this property from the check box's appearance and never reads it back, so it
    /// reports what the user sees.
    /// </summary>
    public IProperty<bool> IsCheckBoxCheckedVisually { get; private set; }
    public IProperty<double> IndentRadioButtons { get; private set; }
    public IProperty<bool> IsCheckBoxVisible { get; private set; }
    public IProperty<bool> IsLabelVisible { get; private set; }
    public IProperty<Orientation> PanelOrientation { get; private set; }
  }
}
