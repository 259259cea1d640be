/*
 * Gathers update-check environment data for a Visual Studio host. CollectLocalEnvironmentInfo
 * creates a fresh UpdateLocalEnvironmentInfoVs and passes it to CollectCore. CollectCore lets the
 * base manager fill the common fields. It then writes the Visual Studio hive, root suffix,
 * version, edition and sub-edition from the environment and shell services. Last, it writes the
 * installed .NET Framework versions from the platform manager. The three extra injected services
 * are used only by this collection.
 */
namespace JetBrains.VSIntegration.Updates
{
  using System.Linq;
  using System.Runtime.InteropServices;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.ActivityTrackingNew;
  using JetBrains.Application.Env.Components;
  using static JetBrains.Application.Env.RunsProducts;
  using JetBrains.Application.PluginSupport;
  using JetBrains.ProjectModel;
  using JetBrains.UI.Application;
  using JetBrains.UI.Components.Theming;
  using JetBrains.UI.Updates;
  using JetBrains.Util;
  using JetBrains.Util.Special;
  using JetBrains.VsIntegration.Application;
  using JetBrains.VsIntegration.Interop.Shim.Shell;

  [ShellComponent]
  public class UpdatesLocalInfoManagerVs : UpdatesLocalInfoManager
  {
    private readonly IVsEnvironmentInformation myVsEnvironmentInformation;
    private readonly IVsShell myVsShell;
    private readonly PlatformManager myPlatformManager;

    public UpdatesLocalInfoManagerVs(
      IVsEnvironmentInformation vsEnvironmentInformation,
      IVsShell vsShell,
      PlatformManager platformManager,
      [NotNull] IApplicationDescriptor product,
      [NotNull] ProductConfigurations productConfigurations,
      [NotNull] ProductSettingsLocation productSettingsLocation,
      PermanentUserId permanentUserId,
      [Optional, CanBeNull] IMainWindow mainWindow,
      [Optional] ILicenseCheckerComponent licenseCheckerComponent, [NotNull] IColorThemeManager themeManager, PluginsDirectory pluginDirectory)
      : base(product, productConfigurations, productSettingsLocation, permanentUserId, mainWindow, licenseCheckerComponent, themeManager, pluginDirectory)
    {
      myVsEnvironmentInformation = vsEnvironmentInformation;
      myVsShell = vsShell;
      myPlatformManager = platformManager;
    }

    /// <summary>
    /// The Vs subclass is created here so its VisualStudio and DotNet sub-objects already exist
    /// when CollectCore writes into them.
    /// </summary>
    public override UpdateLocalEnvironmentInfo CollectLocalEnvironmentInfo()
    {
      return new UpdateLocalEnvironmentInfoVs().With(CollectCore);
    }

    private void CollectCore_VisualStudio([NotNull] UpdateLocalEnvironmentInfoVs.VsInfo infoVisualStudio)
    {
      infoVisualStudio.Hive = myVsEnvironmentInformation.VsHive;
      infoVisualStudio.RootSuffix = myVsEnvironmentInformation.VsRootSuffix;
      infoVisualStudio.Version = new UpdateLocalEnvironmentInfo.VersionSubInfo(myVsEnvironmentInformation.VsVersion4);

      infoVisualStudio.Edition = myVsShell.Edition;
      infoVisualStudio.SubEdition = myVsShell.SubEdition;
    }

    private void CollectCore_DotNet(UpdateLocalEnvironmentInfoVs.DotNetInfo infoDotNet)
    {
      // Keeps only .NET Framework platforms, reduces each version to its Dot3 string, drops
      // duplicates, sorts, and joins with semicolons; for example, Dot3 strings B, A, B give
      // "A;B".
      infoDotNet.Versions = myPlatformManager.GetAllPlatformInfos().
        Where(p => p.Identifier == FrameworkIdentifier.NetFramework).Select(
          p => new UpdateLocalEnvironmentInfo.VersionSubInfo(p.Version).Dot3).Distinct().OrderBy().AggregateString(";");
    }
    /// <summary>
    /// Base fields are filled first; the two Vs-specific steps each write only their own nested
    /// object.
    /// </summary>
    protected void CollectCore([NotNull] UpdateLocalEnvironmentInfoVs info)
    {
      base.CollectCore(info);
      CollectCore_VisualStudio(info.VisualStudio);
      CollectCore_DotNet(info.DotNet);
    }
  }
}
