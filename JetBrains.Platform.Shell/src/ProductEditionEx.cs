#pragma warning disable 1591
// ReSharper disable RedundantNameQualifier

using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Build.AllAssemblies;

using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Util;



namespace JetBrains.Application
{
  public static class ProductEditionEx
  {
    #region Consts

    /// <summary>
    /// Returns the prefix that assembly configurations hold in order to denote support for specific product editions.
    /// </summary>
    public static readonly String AssemblyConfigurationPrefixForProductEdition = "";

    #endregion

    #region Members

    [NotNull]
    public static ProductEdition GetCurrentProductEditon([NotNull] this ProductConfigurations configurations, [NotNull] IApplicationDescriptor product)
    {
      if (product == null) throw new ArgumentNullException("product");
      if (configurations == null) throw new ArgumentNullException("configurations");

      // Passing true with Logger.LogException means parse problems are logged, not thrown here.
      return product.AllAssembliesXml.ProductEditionFromAssemblyConfigurations(configurations.Configurations, true, Logger.LogException);
    } // GetCurrentProductEditon


    /// <summary>
    /// Corresponding edition must be inlcuded in both xml and compilation constants
    /// </summary>
    public static bool IsEditionIncluded([NotNull] this ProductConfigurations productConfigurations, [NotNull] ProductEdition edition, [NotNull] IApplicationDescriptor product)
    {
      if (productConfigurations == null) throw new ArgumentNullException("productConfigurations");
      if (edition == (ProductEdition) null) throw new ArgumentNullException("edition");
      if (product == null) throw new ArgumentNullException("product");
      // The universal edition has no configuration entry of its own, so asking about it is
      // rejected rather than answered false.
      if (edition.IsUniversal) throw new InvalidOperationException(string.Format("You cannot check for inclusion of the Universal edition."));

      // The configuration name is the prefix followed by the edition value. With the prefix as
      // shown, it is just the edition value.
      var assemblyconfiguration = product.AllAssembliesXml.ParseAssemblyConfiguration(ProductEditionEx.AssemblyConfigurationPrefixForProductEdition + edition.Value);
      // Inclusion means the product configurations contain that exact parsed configuration.
      return productConfigurations.Configurations.Contains(assemblyconfiguration);
    }


    /// <summary>
    /// Corresponding edition must be inlcuded in both xml and compilation constants
    /// </summary>
    public static bool IsEditionIncluded([NotNull] this ProductConfigurations productConfigurations, [NotNull] String sEditionId, [NotNull] IApplicationDescriptor product)
    {
      if (productConfigurations == null) throw new ArgumentNullException("productConfigurations");
      if (sEditionId == null) throw new ArgumentNullException("sEditionId");
      if (product == null) throw new ArgumentNullException("product");

      // The string id is parsed through the same assembly list, so an id that parses to the
      // universal edition throws in the overload below.
      ProductEdition edition = product.AllAssembliesXml.ParseProductEdition(sEditionId);
      return productConfigurations.IsEditionIncluded(edition, product);
    }


    /// <summary>
    /// Determines whether this instance of <see cref="IApplicationDescriptor"/> support 
    /// more than one edition. 
    /// </summary>
    public static bool SupportsEditions([NotNull] this IApplicationDescriptor product)
    {
      if (product == null) throw new ArgumentNullException("product");

      // Editions count as supported exactly when the default edition is not universal.
      return product.AllAssembliesXml.DefaultProductEdition.IsUniversal == false;
    } // SupportsEditions

    #endregion
  }
}
