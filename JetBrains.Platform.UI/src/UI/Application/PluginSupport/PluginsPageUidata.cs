/*
 * Builds the display data for the plugins page from a plugins directory.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.PluginSupport;
using JetBrains.DataFlow;

namespace JetBrains.UI.Application.PluginSupport
{
  public class PluginsPageUidata
  {
    public IEnumerable<PluginUidata> Plugins { get; private set; }
    public IEnumerable<PluginsDirectory.Record> InfoRecords { get; private set; }

    public PluginsPageUidata(Lifetime lifetime, PluginsDirectory pluginsDirectory)
    {
      // Select is lazy, so each enumeration of Plugins creates fresh PluginUidata objects under
      // the same lifetime.
      Plugins = pluginsDirectory.Plugins.Select(x => new PluginUidata(lifetime, x));
      InfoRecords = pluginsDirectory.InfoRecords;
    }
  }
}
