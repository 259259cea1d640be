/*
 * Two statistics providers that each write one list section into a session's activity log. One
 * writes an entry per plugin under "plugins", and the other writes an entry per attached display
 * under "ScreensInfo". Each entry is a metadata section holding string values.
 */
using System;
using System.Drawing;
using System.Globalization;
using JetBrains.ActivityTracking;
using JetBrains.ActivityTracking.Sections;
using JetBrains.Application.PluginSupport;

namespace JetBrains.Application.ActivityTrackingNew.StatisticsProviders
{
  [ShellComponent]
  public class PluginsStatisticProvider : IActivityTrackingStatisticsProvider
  {
    private readonly PluginsDirectory myPluginsDirectory;

    public PluginsStatisticProvider(PluginsDirectory pluginsDirectory)
    {
      myPluginsDirectory = pluginsDirectory;
    }

    public void GetActivityStatistics(ActivityLog log)
    {
      var set = new ListSection<MetadataSection>();

      // With no plugins, an empty list is still stored under "plugins".
      foreach (var plugin in myPluginsDirectory.Plugins)
      {
        var section = new MetadataSection();
        section["AssemblyName"] = plugin.Presentation.AssemblyNameInfo.Name;
        section["Title"] = plugin.Presentation.Title;
        section["Vendor"] = plugin.Presentation.Vendor;
        // The version is written with as many fields as the plugin version defines.
        section["Version"] = plugin.Presentation.Version.ToString();

        set.Add(section);
      }

      log["plugins"] = set;
    }
  }

  [ShellComponent]
  public class ScreenResolutionStatisticsProvider : IActivityTrackingStatisticsProvider
  {
    public void GetActivityStatistics(ActivityLog log)
    {
      var set = new ListSection<MetadataSection>();

      foreach (var screen in System.Windows.Forms.Screen.AllScreens)
      {
        var section = new MetadataSection();
        // Bounds gives the full display size in pixels, not the working area. Numbers are written
        // with the invariant culture so they read the same on every locale.
        Rectangle bounds = screen.Bounds;
        section["Width"] = bounds.Width.ToString(CultureInfo.InvariantCulture);
        section["Height"] = bounds.Height.ToString(CultureInfo.InvariantCulture);

        set.Add(section);
      }

      log["ScreensInfo"] = set;
    }
  }
}
