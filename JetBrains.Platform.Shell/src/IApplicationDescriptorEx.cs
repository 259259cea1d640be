/*
 * Extension methods on IApplicationDescriptor that choose product assemblies by assembly
 * configuration, build parts catalogues from them, and format an about-box version string.
 * GetProductAssembliesXml is the shared step: it keeps the entries of AllAssembliesXml whose
 * configuration expression holds for the given configurations. CreatePartCatalog loads every
 * listed assembly, and CreatePartCatalogForConfiguration only the matching ones.
 * CreatePartCatalogFilterForConfiguration instead builds a predicate that rejects parts from
 * non-matching assemblies. FilterPartCatalogSetByConfiguration applies that predicate to an
 * existing catalogue set.
 */
#pragma warning disable 1591
// ReSharper disable RedundantNameQualifier

using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Build.AllAssemblies;

using JetBrains.DataFlow;
using JetBrains.Util;
using System.Text;
using System.Collections.Generic;
using JetBrains.Application.Parts;
using JetBrains.Metadata.Utils;
















namespace JetBrains.Application
{
  public static class IApplicationDescriptorEx
  {
    #region Members

    public static IEnumerable<ProductAssemblyXml> GetProductAssembliesXml([NotNull] this IApplicationDescriptor descriptor, [NotNull] IList<AssemblyConfiguration> assemblyconfigurations)
    {
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      if (assemblyconfigurations == null) throw new ArgumentNullException("assemblyconfigurations");
      // Duplicate configuration values collapse in the set.
      var configs = EnumerableExJet.ToHashSet(assemblyconfigurations.Select(cfg => cfg.Value));
      // The query is lazy, so the expressions are evaluated anew each time the result is
      // enumerated.
      return descriptor.AllAssembliesXml.Assemblies.Where(
          ass => descriptor.AllAssembliesXml.ExecuteConfigurationExpression(ass.Configurations, configs));
    } // GetProductAssembliesXml


    [NotNull]
    public static string GetVersionStringForAboutBox([NotNull] this IApplicationDescriptor descriptor, bool bPrependProductFullName, [CanBeNull] ICollection<AssemblyConfiguration> configsForProductEdition = null)
    {
      if (descriptor == null) throw new ArgumentNullException("descriptor");

      var sb = new StringBuilder();

      if (bPrependProductFullName)
        sb.Append(descriptor.ProductFullName).Append(' ');

      if (configsForProductEdition != null)
      {
        var edition = descriptor.AllAssembliesXml.ProductEditionFromAssemblyConfigurations(configsForProductEdition, true, Logger.LogException);
        // The universal edition adds no edition text.
        if (!edition.IsUniversal)
          sb.Append(edition.DisplayName).Append(" Edition").Append(' ');
      }

      // ToString(4) needs all four version components to be defined; Version throws otherwise.
      sb.Append("build ").Append(descriptor.ProductVersion.ToString(4)).Append(' ');
      sb.Append("on ").Append(descriptor.BuiltOn.ToString("s"));

      return sb.ToString();
    } // GetVersionStringForAboutBox
















    [NotNull]
    public static IPartsCatalogue CreatePartCatalog([NotNull] this IApplicationDescriptor product)
    {
      if (product == null) throw new ArgumentNullException("product");

      // The install directory is the folder of the assembly holding the assembly list, taken from
      // its code base URI as a local path.
      var installdir = new FileSystemPath(new Uri(product.AllAssembliesResourceAssembly.CodeBase).LocalPath).Directory;
      // Each lookup runs inside Logger.Catch, and SelectNotNull drops null results, so the
      // catalogue is built only from paths that were returned.
      var assemblypathes = product.AllAssembliesXml.Assemblies.SelectNotNull(assemblyxml => Logger.Catch(() => installdir.FindAssemblyFile(assemblyxml.Name))).ToList();
      return new AttributeIndexedPartsCatalogue(Parts.SerializedCatalogue.CachedPartCatalogueUtil.CreateMetadataPartsCatalogueCached(assemblypathes));
    }

    [NotNull]
    public static AttributeIndexedPartsCatalogue CreatePartCatalogForConfiguration([NotNull] this IApplicationDescriptor product, [NotNull] IList<AssemblyConfiguration> configurations)
    {
      if (product == null) throw new ArgumentNullException("product");
      if (configurations == null) throw new ArgumentNullException("configurations");

      var installdir = new FileSystemPath(new Uri(product.AllAssembliesResourceAssembly.CodeBase).LocalPath).Directory;
      var assemblypathes = product.GetProductAssembliesXml(configurations)
        .SelectNotNull(assemblyxml => Logger.Catch(() => installdir.FindAssemblyFile(assemblyxml.Name)))
        .ToList();
      return new AttributeIndexedPartsCatalogue(Parts.SerializedCatalogue.CachedPartCatalogueUtil.CreateMetadataPartsCatalogueCached(assemblypathes));
    }

    [NotNull]
    public static IPartsCatalogueFilter CreatePartCatalogFilterForConfiguration([NotNull] this IApplicationDescriptor product, [NotNull] IList<AssemblyConfiguration> configurations)
    {
      if (product == null) throw new ArgumentNullException("product");
      if (configurations == null) throw new ArgumentNullException("configurations");

      // Names listed in AllAssembliesXml minus those matching the configurations. For example,
      // with A, B and C listed and only A and C matching, the set holds B.
      var hashAssembliesExcluded =
        EnumerableExJet.ToHashSet(product.AllAssembliesXml.Assemblies.Select(ass => ass.Name).Except(product.GetProductAssembliesXml(configurations).Select(ass => ass.Name)));
      // The set is computed once here, so later changes to the configurations do not affect the
      // predicate.
      return new CataloguePredicateFilter(parttype => !hashAssembliesExcluded.Contains(parttype.Assembly.AssemblyName.Name));
    }

    [NotNull]
    public static IPartsCatalogueSet FilterPartCatalogSetByConfiguration([NotNull] this IApplicationDescriptor product, [NotNull] Lifetime lifetime, [NotNull] PartsCatalogueSet catalogsetOriginal, [NotNull] IList<AssemblyConfiguration> configurations)
    {
      if (product == null) throw new ArgumentNullException("product");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (catalogsetOriginal == null) throw new ArgumentNullException("catalogsetOriginal");
      if (configurations == null) throw new ArgumentNullException("configurations");

      // The new set lives as long as the given lifetime.
      var productCatalogSet = new PartsCatalogueSet(lifetime);
      var productCatalogFilter = product.CreatePartCatalogFilterForConfiguration(configurations);
      // View calls back for each catalogue of the original set, and each filtered wrapper is added
      // under that catalogue's own lifetime.
      catalogsetOriginal.Catalogues.View(lifetime, (lifetimeCatalog, catalog) => productCatalogSet.Add(lifetimeCatalog, new FilteredCatalogue(catalog, productCatalogFilter)));
      return productCatalogSet;
    }

    #endregion
  }
}
