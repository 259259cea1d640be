/*
 * Picks a version-specific helper assembly at construction and recursively binds its components
 * into the container. The choice follows the major version of the assembly that defines
 * BuildEventArgs, and Mono always gets the 2.0 helper.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging.Versions
{
  using System;
  using System.Reflection;
  using JetBrains.Container;
  using JetBrains.SyneLio.Utils.Runtime;
  using Microsoft.Build.Framework;
  using log4net;

  [ComponentImplementation]
  public class InstanceSelectorFactory
  {
    private const String HELPER_20 = "JetBrains.BuildServer.MSBuildLoggers.Helper4.2.0";
    private const String HELPER_35 = "JetBrains.BuildServer.MSBuildLoggers.Helper4.3.5";
    private const String HELPER_40 = "JetBrains.BuildServer.MSBuildLoggers.Helper4.4.0";
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public InstanceSelectorFactory(IContainer container)
    {
      var loadAssembly = GetAssemblyToLoad();
      // Assembly.Load throws if the named helper cannot be found, so construction of this
      // component then fails.
      container.Binder.BindAssemblyRecursive(Assembly.Load(loadAssembly));
    }

    private static String GetAssemblyToLoad()
    {
      if (CurrentEnvironment.UnderMono())
        return HELPER_20;
      var MSBuildVersion = typeof (BuildEventArgs).Assembly.GetName().Version;
      // Major version 2 or below selects the 2.0 helper, 3 selects 3.5, and 4 or above selects
      // 4.0; a version such as 12.0 therefore gets the 4.0 helper.
      if (MSBuildVersion.Major <=2)
        return HELPER_20;
      if (MSBuildVersion.Major == 3)
        return HELPER_35;
      if (MSBuildVersion.Major >= 4)
        return HELPER_40;
      LOG.Warn(String.Format("Unknown version of MSBuild: {0}, IsMono:{1}. MSBuild 4.0 API will be used.", MSBuildVersion, CurrentEnvironment.UnderMono()));
      return HELPER_40;
    }
  }
}
