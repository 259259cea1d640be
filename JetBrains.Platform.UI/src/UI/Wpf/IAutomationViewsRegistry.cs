using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// Designed to manage automation views
  /// Recognized the next key types:
  /// Paris pair - pair of corresponding elements which are surrogate me presentation of a given value and some view for the presentation
  /// Key by type
  /// Key by presentation
  /// Key by instance
  /// </summary>
  public interface IAutomationViewsRegistry
  {
    /// <summary>
    /// Registered mappings keyed by ViewKey, with view types as values. Both RegisterManually
    /// overloads default to ViewKind.Wpf, so WinForms or windowless views must pass the kind
    /// explicitly.
    /// </summary>
    [NotNull]
    DictionaryEvents<ViewKey, Type> RegisteredViews { get; }

    /// <summary>
    /// Never null; holds WPF data templates.
    /// </summary>
    [NotNull]
    System.Windows.ResourceDictionary DataTemplatesResourceDictionary { get; }

    /// <param name="lifetime">Lifetime to unregister manually if guest assembly lifetime is larger</param>
    /// <param name="typeAutomation">Model of presentation item</param>
    /// <param name="typeView">View, item for the presentation</param>
    /// <param name="viewkind">Kind of this registry: wpf, winforms</param>
    void RegisterManually([NotNull] Lifetime lifetime,
      [NotNull] Type typeAutomation,
      [NotNull] Type typeView,
      ViewKind viewkind = ViewKind.Wpf);

    /// <param name="lifetime">Lifetime to unregister manually if guest assembly lifetime is larger</param>
    /// <param name="viewkind">Kind of this registry: wpf, winforms</param>
    void RegisterManually<TAutomation, TView>([NotNull] Lifetime lifetime,
      ViewKind viewkind = ViewKind.Wpf);
  }
}
