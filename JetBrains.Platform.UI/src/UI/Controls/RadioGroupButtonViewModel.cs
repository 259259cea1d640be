/*
 * Wraps one button model of a generic radio group as the non-generic per-button view model that
 * the radio group view's item template binds to. Label and dependent items are taken straight from
 * the button model, and orientation from the parent view model, so they follow changes made there.
 * Checked, indent and disabled state are new properties tied to the given lifetime. Change logging
 * is attached only when the group model's trace option is on.
 */
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Controls
{
  public class RadioGroupButtonViewModel<TValue> : IRadioGroupButtonViewModel
  {
    [NotNull]
    private readonly RadioGroupModel<TValue>.RadioButtonModel myButtonModel;

    public RadioGroupButtonViewModel([NotNull] Lifetime lifetime, [NotNull] IRadioGroupViewModel modelParent,
      [NotNull] RadioGroupModel<TValue>.RadioButtonModel modelButton)
    {
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      if (modelParent == null) throw new System.ArgumentNullException("modelParent");
      if (modelButton == null) throw new System.ArgumentNullException("modelButton");

      myButtonModel = modelButton;
      Label = modelButton.Label;
      IsChecked = new Property<bool>(lifetime, "IsChecked");
      DependentItems = modelButton.DependentItems;
      IndendDependentItems = new Property<double>(lifetime, "IndendDependentItems");
      ShouldBeDisabled = new Property<bool>(lifetime, "ShouldBeDisabled");

      // Reuses the parent's property object rather than copying its value, so a later orientation
      // change on the group reaches every button built with that parent.
      PanelOrientation = modelParent.PanelOrientation;

      InitLogging(lifetime);
    }

    public IProperty<Orientation> PanelOrientation { get; private set; }

    private void InitLogging(Lifetime lifetime)
    {
      // The trace option is read once, at construction, so turning it on later adds no logging to
      // buttons that already exist.
      if (!RadioGroupModel<TValue>.OptionTrace) return;
      Label.LogChanges(lifetime, this);
      IsChecked.LogChanges(lifetime, this);
      DependentItems.LogChanges(lifetime, this);
      IndendDependentItems.LogChanges(lifetime, this);
      ShouldBeDisabled.LogChanges(lifetime, this);
    }

    public RadioGroupModel<TValue>.RadioButtonModel ButtonModel
    {
      get { return myButtonModel; }
    }

    public IProperty<object> Label { get; private set; }
    public IProperty<bool> IsChecked { get; private set; }
    public IListEvents<object> DependentItems { get; private set; }
    public IProperty<double> IndendDependentItems { get; private set; }
    public IProperty<bool> ShouldBeDisabled { get; private set; }
  }
}
