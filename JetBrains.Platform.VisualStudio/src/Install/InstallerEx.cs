/*
 * Gives installer code a Visual Studio environment view without a running instance. It wraps the
 * installer's target version and root suffix in an emulated environment object.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration.Install
{
  public static class InstallerEx
  {
    public static IVsEnvironmentInformation VsEnvironment([NotNull] this Installer installer)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      return new VsEnvironmentInformationEmulated(installer.VsVersion, installer.VsRootSuffix);
    }
  }
}
