/*
 * Contract for one installable plug-in that is tied to a range of target product versions and
 * reports installation errors to an error manager.
 */
using System;
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils.ErrorManagement;

namespace JetBrains.SyneLio.JetIntegration
{
  public interface IJetPluginDescriptor
  {
    string Name { get; }

    Version SupportedProductVersion { get; }

    bool SupportsProductVersion([NotNull]Version version);

    void InstallPlugin([NotNull]IErrorManager errorManager);
  }
}
