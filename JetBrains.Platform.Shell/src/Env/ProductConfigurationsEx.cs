/*
 * Extension methods that read a product's selected assembly configurations. They answer whether
 * internal mode is on and which program configuration the product most likely runs as.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Env.Components;
using JetBrains.Util;

namespace JetBrains.Application.Env
{
  public static class ProductConfigurationsEx
  {

    public enum InternalMode
    {
      PublicMode = 0,
      InternalMode = 1
    }

    public static bool IsInternalMode([NotNull] this RunsProducts.ProductConfigurations thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");

      // True when any configuration value equals the internal-mode name exactly, the value
      // InternalModeProductConfigurationsProvider returns.
      return thіs.Configurations.Any(config => config.Value == InternalModeProductConfigurationsProvider.AssemblyConfigurationInternal);
    }

    public static InternalMode GetInternalMode([NotNull] this RunsProducts.ProductConfigurations thіs)
    {
      return thіs.IsInternalMode() ? InternalMode.InternalMode : InternalMode.PublicMode;
    }

    public static ProgramConfigurations GuessProgramConfiguration([NotNull] this RunsProducts.ProductConfigurations productConfigurations)
    {
      if (productConfigurations == null)
        throw new ArgumentNullException("productConfigurations");

      // The checks run in order and the first match wins: a value starting with VS
      // (case-sensitive) beats Test, which beats CommandLine (both case-insensitive). For example,
      // {"testMode", "VSHost"} gives VS_ADDIN, and when nothing matches the result is STANDALONE.
      if (productConfigurations.Configurations.Any(asscon => asscon.Value.StartsWith("VS", StringComparison.Ordinal)))
        return ProgramConfigurations.VS_ADDIN;

      if (productConfigurations.Configurations.Any(asscon => asscon.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase)))
        return ProgramConfigurations.TEST;      

      if (productConfigurations.Configurations.Any(asscon => asscon.Value.StartsWith("CommandLine", StringComparison.OrdinalIgnoreCase)))
        return ProgramConfigurations.COMMAND_LINE;

      return ProgramConfigurations.STANDALONE;
    }
  }
}
