/*
 * Moves legacy workspace table values into the indexed entries of
 * TreeModelBrowserPanelPersistanceSettings. The name of each bool and int property is parsed to
 * extract the browser name, which becomes the index key. Names without the expected prefix and
 * tail are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows.Forms;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  [GlobalSettingsUpgrader]
  public class TreeModelBrowserPanelPersistanceSettingsUpgrader : SettingTablesUpgrader
  {
    public static string ParseIndexerName(string fullSettingName, string tail)
    {
      const string prefix = "jetbrains.resharper.";

      if (!fullSettingName.StartsWith(prefix))
        return null;

      var afterPrefix = fullSettingName.Substring(prefix.Length);
      var index = afterPrefix.IndexOf(".", StringComparison.Ordinal);
      // -1 means there is no dot and 0 means the name segment is empty; both are rejected.
      if (index <= 0)
        return null;

      if (!tail.Equals(afterPrefix.Substring(index + 1)))
        return null;

      return afterPrefix.Substring(0, index);
    }

    public TreeModelBrowserPanelPersistanceSettingsUpgrader(ProductConfigurations productConfigurations) : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime, SettingsTableBase workspaceSettingsTable, SettingsTableBase globalSettingsTable)
    {
      {
        // Only bool properties ending in "PreviewVisible" are carried over.
        foreach (var e in (IEnumerable<KeyValuePair<string, IProperty<bool>>>) workspaceSettingsTable.BoolProperties)
        {
          var indexerName = ParseIndexerName(e.Key, "PreviewVisible");
          if (!string.IsNullOrEmpty(indexerName))
            boundSettingsStore.SetIndexedValue((TreeModelBrowserPanelPersistanceSettings s) => s.IsPreviewVisible, indexerName, e.Value.Value);
        }
      }

      {
        // Each int property is tested against three different tails, so a given name matches at
        // most one of them.
        foreach (var e in (IEnumerable<KeyValuePair<string, IProperty<int>>>) workspaceSettingsTable.IntProperties)
        {
          var indexerName = ParseIndexerName(e.Key, "Orientation");
          if (!string.IsNullOrEmpty(indexerName))
            boundSettingsStore.SetIndexedValue((TreeModelBrowserPanelPersistanceSettings s) => s.PreviewOrientation, indexerName, e.Value.Value.ToEnum<Orientation>().CoerceEnumValueSlow());

          // Concatenating the enum value produces its name, so the tail here is
          // "SplitPosition.Horizontal".
          indexerName = ParseIndexerName(e.Key, "SplitPosition." + Orientation.Horizontal);
          if (!string.IsNullOrEmpty(indexerName))
            boundSettingsStore.SetIndexedValue((TreeModelBrowserPanelPersistanceSettings s) => s.PreviewSplitterHorizontalPosition, indexerName, e.Value.Value);

          indexerName = ParseIndexerName(e.Key, "SplitPosition." + Orientation.Vertical);
          if (!string.IsNullOrEmpty(indexerName))
            boundSettingsStore.SetIndexedValue((TreeModelBrowserPanelPersistanceSettings s) => s.PreviewSplitterVerticalPosition, indexerName, e.Value.Value);
        }
      }
    }
  }
}
