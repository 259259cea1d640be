/*
 * Public view of a plug-in manager: the user switch, the detected target product and its version,
 * the versions the plug-ins support, and the chosen plug-in's name and installation error.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.JetIntegration
{
  public interface IJetPluginManager
  {
    bool Enabled { get; set; }

    [NotNull]
    string TargetProductName { get; }

    [CanBeNull]
    Version TargetProductVersion { get; }

    [NotNull]
    IEnumerable<Version> SupportedTargetProductVersions { get; }

    [CanBeNull]
    string SuitablePluginName { get; }

    [CanBeNull]
    string SuitablePluginInstallationError { get; }
  }
}
