/*
 * Declares view-model contracts for WPF check boxes and radio groups, holding every piece of state
 * in an observable IProperty so that bound controls see changes. The check box exposes the
 * ShouldBeHidden and ShouldBeDisabled flags next to IsVisible and IsEnabled, and a logical checked
 * state next to the appearing one. A radio group holds its buttons as a list of button view
 * models, each with its own dependent items, together with an optional check box and label.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.Controls
{
  public interface ICheckBoxAutomation : IAutomation, INotifyPropertyChanged
  {
    /// <summary>
    /// RichText is qualified because lookup from this namespace finds the JetBrains.UI.RichText
    /// namespace first. DebuggerStepThrough makes the debugger step over this getter.
    /// </summary>
    IProperty<RichText.RichText/*!*/> Text { [DebuggerStepThrough] get; }
    IProperty<bool> ShouldBeHidden { [DebuggerStepThrough] get; }
    IProperty<bool> IsVisible { get; }
    IProperty<bool> ShouldBeDisabled { [DebuggerStepThrough] get; }
    IProperty<bool> IsEnabled { get; }
    IProperty<bool> IsCheckedLogically { [DebuggerStepThrough] get; }
    IProperty<bool> IsAppearingChecked { [DebuggerStepThrough] get; }
    /// <summary>
    /// Nullable, so a child control can be given a third, indeterminate state besides checked and
    /// unchecked.
    /// </summary>
    IProperty<bool?> IsCheckedForChildControl { [DebuggerStepThrough] get; }
  }

  public interface IRadioGroupButtonViewModel
  {
    IProperty<object> Label { get; }
    IProperty<bool> IsChecked { get; }
    IListEvents<object> DependentItems { get; }
    IProperty<double> IndendDependentItems { get; }
    IProperty<bool> ShouldBeDisabled { get; }
    IProperty<Orientation> PanelOrientation { get; }
  }

  public interface IRadioGroupViewModel : IAutomation, INotifyPropertyChanged
  {
    IListEvents<IRadioGroupButtonViewModel /*!*/> RadioButtonViewModels { get; }
    IProperty<RichText.RichText/*!*/> Label { get; }
    IProperty<bool> IsCheckBoxCheckedLogically { get; }
    IProperty<bool> IsCheckBoxCheckedVisually { get; }
    IProperty<double> IndentRadioButtons { get; }
    IProperty<bool> IsCheckBoxVisible { get; }
    IProperty<bool> IsLabelVisible { get; }
    IProperty<Orientation> PanelOrientation { get; }
  }

  /// <summary>
  /// Declares the same eight properties as ICheckBoxAutomation but without IAutomation or
  /// INotifyPropertyChanged as bases, so the two interfaces are not interchangeable.
  /// </summary>
  public interface ICheckBoxDisabledNoCheckViewModel
  {
    IProperty<RichText.RichText/*!*/> Text { [DebuggerStepThrough] get; }
    IProperty<bool> ShouldBeHidden { [DebuggerStepThrough] get; }
    IProperty<bool> IsVisible { get; }
    IProperty<bool> ShouldBeDisabled { [DebuggerStepThrough] get; }
    IProperty<bool> IsEnabled { get; }
    IProperty<bool> IsCheckedLogically { [DebuggerStepThrough] get; }
    IProperty<bool> IsAppearingChecked { [DebuggerStepThrough] get; }
    IProperty<bool?> IsCheckedForChildControl { [DebuggerStepThrough] get; }
  }
}
