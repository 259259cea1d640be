/*
 * Loads a plug-in assembly from the product's install folder and passes control to the installer
 * attribute that the assembly declares. InstallPlugin runs this work inside the error manager.
 * While loading and installing, it keeps an AssemblyResolver alive that sends requests for the
 * listed platform assemblies to copies already in the AppDomain. The descriptor itself is that
 * resolver's version comparer, so two versions count as equal when this descriptor supports both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application.Env.Components;
using JetBrains.SyneLio.Utils.ErrorManagement;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.SyneLio.JetIntegration
{
  public abstract class JetPluginDescriptorBase<TInstaller> : IJetPluginDescriptor, IEqualityComparer<Version>
    where TInstaller : JetPluginInstallerAttribute
  {
    private readonly IServiceProvider myServiceProvider;
    private readonly ProductSettingsLocation myProductSettingsLocation;

    protected JetPluginDescriptorBase(IServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
    {
      myServiceProvider = serviceProvider;
      myProductSettingsLocation = productSettingsLocation;
    }

    #region IJetPluginDescriptor implementation

    public abstract string Name { get; }

    public abstract Version SupportedProductVersion { get; }

    public abstract bool SupportsProductVersion(Version version);

    public void InstallPlugin(IErrorManager errorManager)
    {
      errorManager.Catch(() =>
        {
          // The resolver is subscribed only inside this block, so it covers assembly loads made
          // during LoadFrom and Install but none made afterwards.
          using (var assemblyResolver = new AssemblyResolver(this))
          {
            assemblyResolver.RegisterAssemblyNames(PlatformAssembliesToResolve);
            Assembly pluginAssembly;
            try
            {
              pluginAssembly = Assembly.LoadFrom(PluginAssemblyPath);
            }
            catch (Exception exc)
            {
              errorManager.ReportError(
                "{0} installation error. Plug-in assembly couldn't be load from path '{1}'.\nCaused error: {2}.\n",
                Name, PluginAssemblyPath, exc.Message);
              return;
            }

            var installerType = typeof(TInstaller);
            // SingleOrDefault gives null when no attribute derived from TInstaller is present, and
            // it throws if more than one is found.
            var metaInfo = pluginAssembly.GetCustomAttributes(installerType, true).SingleOrDefault();
            if (metaInfo == null)
            {
              errorManager.ReportError(
                "{0} installation error. Implementation of '{1}' attribute wasn't found in plug-in assembly '{2}'.",
                Name, installerType.Name, PluginAssemblyName);
              return;
            }

            var installer = (TInstaller)metaInfo;
            installer.Install(pluginAssembly, myServiceProvider);
          }
        });
    }

    #endregion

    #region Overridable properties

    protected abstract String PluginAssemblyName { get; }

    protected abstract String PluginAssemblyHomeDir { get; }

    protected abstract IEnumerable<string> PlatformAssembliesToResolve { get; } 

    #endregion

    private string PluginAssemblyPath
    {
      // For example, install dir C:\P, home dir Bin and name X.dll give C:\P\Bin\X.dll.
      get { return myProductSettingsLocation.InstallDir.Combine(PluginAssemblyHomeDir).Combine(PluginAssemblyName).FullPath; }
    }

    #region IEqualityComparer<Version> implementation

    public bool Equals(Version x, Version y)
    {
      return SupportsProductVersion(x) && SupportsProductVersion(y);
    }

    public int GetHashCode(Version version)
    {
      return version.GetHashCode();
    }

    #endregion
  }
}
