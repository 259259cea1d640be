/*
 * Supplies the single assembly configuration that selects internal or public mode for a product,
 * or none when the product's assemblies define neither mode. The Configurations getter first
 * checks that both mode configurations are declared, throwing if only one is. It then picks
 * internal when the command line has the Internal key, unless the static
 * OverrideInternalModeOnNextStart has a value, which wins.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Env.Components
{
  [EnvironmentComponent(Sharing.Product)]
  public sealed class InternalModeProductConfigurationsProvider : IProductConfigurationsProvider
  {
    [NotNull]
    public static readonly string AssemblyConfigurationInternal = "InternalMode";

    [NotNull]
    public static readonly string AssemblyConfigurationPublic = "PublicMode";

    public const string SwitchInternal = "Internal";

    [NotNull] readonly IApplicationDescriptor myProduct;

    [CanBeNull] readonly IProductCommandLine myCmdline;

    /// <summary>
    /// Static, so it is shared by all instances. When set, it replaces the command-line switch; for
    /// example, false yields PublicMode even if Internal was passed.
    /// </summary>
    public static bool? OverrideInternalModeOnNextStart;


    public InternalModeProductConfigurationsProvider([NotNull] IApplicationDescriptor product, [CanBeNull, Optional] IProductCommandLine cmdline)
    {
      if (product == null) throw new ArgumentNullException("product");      
      myProduct = product;
      myCmdline = cmdline;
    }

    private bool IsProductInternalModeAware()
    {
      var hasInternalMode = myProduct.AllAssembliesXml.KnownConfigurations.Any(cfg => cfg.Name == AssemblyConfigurationInternal);
      var hasPublicMode = myProduct.AllAssembliesXml.KnownConfigurations.Any(cfg => cfg.Name == AssemblyConfigurationPublic);

      //Ensure consistency
      if (hasInternalMode != hasPublicMode)
        throw new InvalidOperationException("The product should have assembly configurations for both the Public and Internal modes, or none of them at all. Partial definition not allowed.");

      return hasInternalMode;
    }

    string[] IProductConfigurationsProvider.Configurations
    {
      get
      {
        if (!IsProductInternalModeAware())
          return EmptyArray<string>.Instance;

        // The key is matched case-insensitively, and a missing command line counts as public.
        var isCommandLineInternal = myCmdline != null && myCmdline.IsKeyDefined(SwitchInternal, false);
        if (OverrideInternalModeOnNextStart.HasValue)
          isCommandLineInternal = OverrideInternalModeOnNextStart.Value;
        return new[] { isCommandLineInternal ? AssemblyConfigurationInternal : AssemblyConfigurationPublic };
      }
    }
  }
}
