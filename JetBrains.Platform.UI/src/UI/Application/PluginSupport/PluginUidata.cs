/*
 * Wraps one plugin for display: error state and message texts are worked out once in the
 * constructor, and IsCollapsed starts true only when the plugin has no error records.
 */
using System.Linq;
using JetBrains.Application.PluginSupport;
using JetBrains.DataFlow;

namespace JetBrains.UI.Application.PluginSupport
{
  public class PluginUidata
  {
    public Plugin Plugin { get; private set; }
    public bool HasErrors { get; private set; }
    public IProperty<bool> IsCollapsed { get; private set; }
    public string[] Messages { get; private set; }

    public PluginUidata(Lifetime lifetime, Plugin plugin)
    {
      Plugin = plugin;

      // Counts error-kind records, and any count above zero sets HasErrors.
      HasErrors = plugin.RuntimeInfoRecords.ToLiveEnumerable(lifetime).Count(x => x.Kind == PluginsDirectory.RecordKind.Error) > 0;
      IsCollapsed = new Property<bool>(lifetime, "IsCollapsed", !HasErrors);
      Messages =
        plugin.RuntimeInfoRecords.Select(x => x.Message.ToString()).
          ToArray();
    }
  }
}
