/*
 * Stores MSTestRunParameters under the plugin name "mstest". Save, called by
 * MSTestArgumentsParser, also marks the stored argument as already loaded.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.MSTestSupport
{
  [ComponentImplementation]
  public class MSTestPluginType : PluginType
  {
    public IPluginArgument Save(MSTestRunParameters args)
    {
      PluginArgument argument = base.Save(args);
      argument.AllreadyLoaded = true;
      return argument;
    }

    #region Overrides of PluginType

    public override string PluginName
    {
      get { return "mstest"; }
    }

    protected override Type PluginClass
    {
      get { return typeof (MSTestRunParameters); }
    }

    #endregion
  }
}
