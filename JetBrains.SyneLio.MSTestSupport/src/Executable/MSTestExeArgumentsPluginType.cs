/*
 * Stores MSTestExeArguments in test run arguments under the plugin name "MSTestExe" and reads them
 * back. Save also marks the stored argument as already loaded.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
  [ComponentImplementation]
  public class MSTestExeArgumentsPluginType : PluginType
  {
    public IPluginArgument Save(MSTestExeArguments args)
    {
      PluginArgument argument = base.Save(args);
      argument.AllreadyLoaded = true;
      return argument;
    }

    [CanBeNull]
    public new IMSTestExeArguments Load(ITestRunArguments args)
    {
      // Null means the run arguments carry no MSTestExe settings. MSTestExeTestRunnerFactory then
      // makes no runner.
      return (IMSTestExeArguments) base.Load(args);      
    }

    #region Overrides of PluginType

    /// <summary>
    /// Tells the base class which concrete type stands behind this plugin name.
    /// </summary>
    protected override Type PluginClass
    {
      get { return typeof(MSTestExeArguments); }
    }

    public override string PluginName
    {
      get { return "MSTestExe"; }
    }

    #endregion
  }
}
