/*
 * Converts a plugin record kind into an opaque color for binding, and conversion only works one
 * way.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using JetBrains.Application.PluginSupport;

namespace JetBrains.UI.Application.PluginSupport
{
  public class RecordKindToColor : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Values that are not a RecordKind, null included, give null instead of a color.
      if (!(value is PluginsDirectory.RecordKind))
        return null;

      PluginsDirectory.RecordKind nKind = (PluginsDirectory.RecordKind) value;
      switch (nKind)
      {
        case PluginsDirectory.RecordKind.Error:
          return Color.FromArgb(255, 255, 144, 144);
        case PluginsDirectory.RecordKind.Info:
          return Color.FromArgb(255, 226, 255, 192);
        case PluginsDirectory.RecordKind.Warning:
          return Color.FromArgb(255, 213, 213, 213);
      }
      // Any kind other than Error, Info or Warning reaches this line and likewise gives null.
      return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return null;
    }
  }
}
