/*
 * Pairs the plugins a source found with the records it produced; FromRecord builds one with an
 * empty plugin collection for a source that only has records.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Application.PluginSupport
{
  public class PluginSourceInfo
  {
    public PluginSourceInfo(ICollection<Plugin> plugins, IEnumerable<PluginsDirectory.Record> records)
    {
      Plugins = plugins;
      Records = records;
    }

    public ICollection<Plugin> Plugins { get; private set; }

    public IEnumerable<PluginsDirectory.Record> Records { get; private set; }

    public static PluginSourceInfo FromRecord(params PluginsDirectory.Record[] records)
    {
      return new PluginSourceInfo(EmptyArray<Plugin>.Instance, records);
    }
  }
}
