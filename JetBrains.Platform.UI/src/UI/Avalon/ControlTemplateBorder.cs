/*
 * Defines an abstract WPF Decorator with two object-valued dependency properties whose change
 * callbacks pass the event arguments to abstract handlers that subclasses implement. Each callback
 * first checks that the changed object is a ControlTemplateBorder. A change reported on any other
 * object is only logged as an InvalidOperationException, never thrown, and no handler runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.Avalon
{
  public abstract class ControlTemplateBorder : Decorator
  {
    /// <summary>
    /// The default is null, so WPF calls the handler only when the effective value actually
    /// changes, not when null is set on a fresh instance.
    /// </summary>
    [PublicAPI]
    public static readonly DependencyProperty ViewModelDependencyProperty =
      DependencyProperty.Register("ViewModelDependency", typeof (object), typeof (ControlTemplateBorder),
      new PropertyMetadata(null,
      (o, args) =>
      {
        if (o is ControlTemplateBorder)
          ((ControlTemplateBorder) o).OnViewModelDependencyPropertyChanged(args);
        else
        {
          Exception ex = new InvalidOperationException("Property change event has been received from an unexpected sender.");
          Logger.LogException(ex);
        }
      }));

    public abstract void OnViewModelDependencyPropertyChanged([NotNull] DependencyPropertyChangedEventArgs args);

    [PublicAPI]
    public static readonly DependencyProperty TemplatedParentDependencyProperty =
      DependencyProperty.Register("TemplatedParent", typeof (object), typeof (ControlTemplateBorder),
      new PropertyMetadata(null,
      (o, args) =>
      {
        if (o is ControlTemplateBorder)
          ((ControlTemplateBorder) o).OnTemplatedParentDependencyPropertyChanged(args);
        else
        {
          Exception ex = new InvalidOperationException("Property change event has been received from an unexpected sender.");
          Logger.LogException(ex);
        }
      }));
    public abstract void OnTemplatedParentDependencyPropertyChanged(
      [NotNull] DependencyPropertyChangedEventArgs args);
  }
}
