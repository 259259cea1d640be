using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using JetBrains.DataFlow;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  /// <summary>
  /// At least one of Settings and Children must be non-null; a page may carry both.
  /// </summary>
  public interface IOptionsAutomation1 : IAutomation, INotifyPropertyChanged
  {
    /// <summary>
    /// Gets page settings
    /// </summary>
    /// <remarks>at least one of <see cref="Settings"/> or <see cref="Children"/> should not be null</remarks>
    [JetBrains.Annotations.CanBeNull]
    ICollection<SettingsSchemaInstance> Settings
    { get; }

    /// <summary>
    /// Gets page child pages
    /// </summary>
    /// <remarks>at least one of <see cref="Settings"/> or <see cref="Children"/> should not be null</remarks>
    [JetBrains.Annotations.CanBeNull]
    ICollection<IOptionsAutomation1> Children
    { get; }

    /// <summary>
    /// Gets store attached to page, if any
    /// </summary>
    [JetBrains.Annotations.CanBeNull]
    OptionsSettingsSmartContext Store
    { get; }
  }

  /// <summary>
  /// A page is both a composite and a dependent settings node itself, and may also expose a
  /// separate DependentSettings.
  /// </summary>
  public interface IOptionsAutomation2 : IAutomation, INotifyPropertyChanged, IDependentSettingsComposite, IDependentSettings
  {
    /// <summary>
    /// Null when the page has no cross-dependent settings of its own.
    /// </summary>
    [JetBrains.Annotations.CanBeNull]
    IDependentSettings DependentSettings
    { get; }

    /// <summary>
    /// Gets control content of current page if any
    /// </summary>
    [JetBrains.Annotations.CanBeNull]
    IAutomation Content
    { get; }

    /// <summary>
    /// Gets indicator automation stub
    /// </summary>
    SettingsStateIndicatorAutomation Indicator
    { get; }

    /// <summary>
    /// Gets child pages of current page if any
    /// </summary>
    [JetBrains.Annotations.CanBeNull]
    ICollection<IOptionsAutomation2> Children
    { get; }
  }
}
