using System.Windows;
using JetBrains.Util.DataStructures;

namespace JetBrains.UI.Settings
{
  /// <summary>
  /// Dependency properties for the settings infrastructure.
  /// </summary>
  public static class UISettings
  {
    /// <summary>
    /// Settings table which is used for all settings in the subtree which has
    /// the @obj as a root.
    /// </summary>
    public static readonly DependencyProperty SettingsTableProperty =
        DependencyProperty.RegisterAttached("SettingsTable",
                                            typeof (ISettingsTable),
                                            typeof (UISettings),
                                            new FrameworkPropertyMetadata(null,
                                                                          FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Setting the table on an element makes it visible to every descendant through value
    /// inheritance.
    /// </summary>
    public static void SetSettingsTable(DependencyObject obj, ISettingsTable value)
    {
      obj.SetValue(SettingsTableProperty, value);
    }

    /// <summary>
    /// Returns null when neither this element nor any ancestor has a table set.
    /// </summary>
    public static ISettingsTable GetSettingsTable(DependencyObject obj)
    {
      return (ISettingsTable) obj.GetValue(SettingsTableProperty);
    }
  }
}
