/*
 * Registers MSpecArguments as the plugin named MSpec, so its settings can be stored in test-run
 * arguments and recovered from them.
 */
using JetBrains.Annotations;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.MSpecSupport
{
  [ComponentImplementation]
  public class MSpecArgumentsPluginType : PluginType
  {
    public IPluginArgument Save(MSpecArguments args)
    {
      var argument = base.Save(args);
      // Flags the saved argument as already loaded before handing it back.
      argument.AllreadyLoaded = true;
      return argument;
    }

    [CanBeNull]
    public new IMSpecArguments Load(ITestRunArguments args)
    {
      // A null result passes through the cast unchanged, and callers treat it as meaning there are
      // no MSpec settings.
      return (IMSpecArguments) base.Load(args);
    }

    protected override System.Type PluginClass
    {
      get { return typeof(MSpecArguments); }
    }

    public override string PluginName
    {
      get { return "MSpec"; }
    }
  }
}
