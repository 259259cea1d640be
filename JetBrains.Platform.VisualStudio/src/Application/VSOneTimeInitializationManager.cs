/*
 * This is the Visual Studio version of the one-time initialization manager. Its constructor passes
 * the handlers, settings location, product and command line to the base and then starts one-time
 * initialization at once. The check is always allowed to run, and a failure is shown to the user
 * in a message box. A nested static installer declares an HKLM registry key under the product's
 * settings path for a specific IDE version. It writes a generation value there whose contents are
 * an installation macro reference, expanded at install time.
 */
using System;
using System.Collections.Generic;

using JetBrains.Util;
using JetBrains.Application;
using JetBrains.Application.Install;
using JetBrains.Application.Env.Components;
using InstallationData = JetBrains.Application.Install.InstallationData;

namespace JetBrains.VsIntegration.Application
{
  /// <summary>
  /// Provides specific implementation of <see cref="OneTimeInitializationManager"/> for running with VisualStudio
  /// </summary>
  [ShellComponent]
  internal class VSOneTimeInitializationManager : OneTimeInitializationManager
  {
    public VSOneTimeInitializationManager(
      IEnumerable<IOneTimeInitializationHandler> handlers,
      ProductSettingsLocation proselo,
      IApplicationDescriptor product,
      IProductCommandLine productCommandLine)
      : base(handlers, proselo, product, productCommandLine)
    {
      // The base constructor has already set myProduct, which OnCheckFailed reads if the base's
      // check or this call fails.
      OneTimeInitialize();
    }

    /// <summary>
    /// One-time initialization is never disabled when running inside Visual Studio.
    /// </summary>
    protected override bool IsOneTimeInitAllowed
    {
      get { return true; }
    }

    /// <summary>
    /// The exception is rendered to a message and combined with the product name, so the user sees
    /// which product could not reach the registry.
    /// </summary>
    protected override void OnCheckFailed(Exception exception)
    {
      MessageBox.ShowError(string.Format(
        "Failed to read or write the Registry. {0}.\n\n" +
        "{1} writes a flag to the Current User Registry hive. If the write fails, the user interface will be reinitialized on each run.",
        ExceptionRenderer.RenderException(exception).Message, myProduct.ProductName),
        "One-time Initialization");
    }

    /// <summary>
    /// The installer applies to a specific IDE version, so the key path below depends on the
    /// installer's version and root suffix.
    /// </summary>
    [StaticInstaller(InstallerVsVersionAffinity.Specific)]
    public class OneTimeInitRegistryInstaller : IStaticInstaller
    {
      InstallationData.InstallationData IStaticInstaller.InstallStatic(Installer installer)
      {
        IApplicationDescriptor descr = installer.ApplicationDescriptor;

        // The settings path is computed from an emulated environment built from the installer's
        // version and root suffix, not from the running IDE.
        var key = new InstallationData.InstalledRegistryKey(
          InstallationData.InstalledRegistryHive.Hklm,
          string.Format("{0}\\{1}",
            AnyProductSettingsLocation.ProductRegistryKeyPrefix_Software,
            new VsAnyProductSettingsLocation(
                new VsEnvironmentInformationEmulated(installer.VsVersion, installer.VsRootSuffix))
              .GetSettingsPathSuffix(ProductSettingsLocationFlag.None,
                new ProductNameAndVersion(
                  descr.ProductName, descr.ProductVersion))));

        // The value is written as a literal macro reference of the form $(name), which the
        // installation machinery substitutes.
        var value = key.CreateValue(
          OneTimeInitializationChecker.GenerationRegistryValueName,
          string.Format("$({0})", InstallationData.InstallationMacroName.ProductVersionSuffix));

        // The single key and its single value are packed into installation data for the installer
        // to apply.
        return new InstallationData.InstalledRegistry
        {
          Keys = {key},
          Values = {value}
        }.ToInstallationData();
      }
    }
  }
}
