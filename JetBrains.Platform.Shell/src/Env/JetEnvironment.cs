/*
 * Builds the environment-level component container for a set of products running under one named
 * configuration. The constructor creates two catalogue sets and a guarded Products collection,
 * then calls InitEnvironmentContainer. That method subscribes to the products: each product adds
 * its configuration-specific catalogue to FullPartCatalogSet, and each product's filter is applied
 * to every catalogue in that set to fill EnvironmentPartCatalogSet. The container is built over
 * the filtered set, gets this environment injected, is chained to a single-product resolver and an
 * optional host container, and is composed before the constructor returns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Env
{
  public class JetEnvironment
  {
    public class JetEnvironmentConfiguration
    {
      [NotNull] public readonly string ConfigurationName;

      public JetEnvironmentConfiguration([NotNull] string sConfigurationName)
      {
        if (sConfigurationName == null)
          throw new ArgumentNullException("sConfigurationName");
        ConfigurationName = sConfigurationName;
      }

      /// <summary>
      /// Two configurations are equal when their names are equal, which is why GetHashCode hashes
      /// only the name.
      /// </summary>
      public bool Equals(JetEnvironmentConfiguration other)
      {
        if (ReferenceEquals(null, other))
        {
          return false;
        }
        if (ReferenceEquals(this, other))
        {
          return true;
        }
        return Equals(other.ConfigurationName, ConfigurationName);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj))
        {
          return false;
        }
        if (ReferenceEquals(this, obj))
        {
          return true;
        }
        // An exact type match is required, so an instance of a derived type never equals a base
        // instance.
        if (obj.GetType() != typeof (JetEnvironmentConfiguration))
        {
          return false;
        }
        return Equals((JetEnvironmentConfiguration) obj);
      }

      public override int GetHashCode()
      {
        return ConfigurationName.GetHashCode();
      }
    }

    [NotNull]
    public readonly JetEnvironmentConfiguration Configuration;

    [NotNull, Guard(Rgc.Guarded)]
    public readonly ICollectionEvents<IApplicationDescriptor> Products;

    [NotNull] public readonly PartsCatalogueSet FullPartCatalogSet;
    [NotNull] public readonly PartsCatalogueSet EnvironmentPartCatalogSet;

    public bool HasDefaultProduct = false;

    private ComponentContainer myComponentContainer;

    /// <summary>
    /// Throws while myComponentContainer is null, which holds only until InitEnvironmentContainer
    /// assigns it during construction.
    /// </summary>
    [NotNull]
    public ComponentContainer Container
    {
      get {
        var container=myComponentContainer;
        if (container==null)
          throw new InvalidOperationException("The component container is not available at this point.");
        return container;
      }
    }

    public JetEnvironment([NotNull] Lifetime lifetime, [NotNull] JetEnvironmentConfiguration configuration, [Optional, CanBeNull] IComponentContainer containerHostInfo)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (configuration == null) throw new ArgumentNullException("configuration");

      Configuration = configuration;

      FullPartCatalogSet = new PartsCatalogueSet(lifetime);
      EnvironmentPartCatalogSet = new PartsCatalogueSet(lifetime);

      // Asserts that the current reentrancy guard is held at both ends of the lifetime bracket.
      lifetime.AddBracket(() => ReentrancyGuard.Current.AssertGuarded(), () => ReentrancyGuard.Current.AssertGuarded());

      Products = new CollectionEvents<IApplicationDescriptor>(lifetime, "JetEnvironment::Products", new List<IApplicationDescriptor>(), true)
                   .EnsureGuarded(ReentrancyGuard.Current);

      Products.LogChanges(lifetime, this);

      InitEnvironmentContainer(lifetime, configuration, Products, containerHostInfo);
    }

    private void InitEnvironmentContainer([NotNull] Lifetime lifetimeEnv, [NotNull] JetEnvironmentConfiguration configuration, [NotNull] ICollectionEvents<IApplicationDescriptor> products, [CanBeNull] IComponentContainer containerHostInfo)
    {
      if (lifetimeEnv == null)
        throw new ArgumentNullException("lifetimeEnv");

      if (configuration == null)
        throw new ArgumentNullException("configuration");

      if (products == null)
        throw new ArgumentNullException("products");

      // Runs for each product with that product's own lifetime, and the catalogue is added under
      // that product lifetime rather than the environment's.
      products.ForEachItem(lifetimeEnv, (lifetimeProduct, product) =>
      {
        var catalog = product.CreatePartCatalogForConfiguration(new List<AssemblyConfiguration> { product.AllAssembliesXml.ParseAssemblyConfiguration(configuration.ConfigurationName) });
        catalog.PutData(PartsCatalogueMetadataKeys.SingleAndNotLiveComposition, new object()); 

        FullPartCatalogSet.Add(lifetimeProduct, catalog);
      });


      products.ForEachItem(lifetimeEnv, (lifetimeProduct, product) =>
      {
        var productFilter = product.CreatePartCatalogFilterForConfiguration(new List<AssemblyConfiguration> { product.AllAssembliesXml.ParseAssemblyConfiguration(configuration.ConfigurationName) });

        // Every product filter is applied to every catalogue in the full set, including other
        // products' catalogues. Each filtered view is added under that catalogue's lifetime.
        FullPartCatalogSet.Catalogues.View(lifetimeProduct, (lifetimeCatalog, catalog) =>
        {
          var filteredCatalog = new FilteredCatalogue(catalog, productFilter);
          EnvironmentPartCatalogSet.Add(lifetimeCatalog, filteredCatalog);
        });
      });

      myComponentContainer = new CatalogueComponentContainer<EnvironmentComponentAttribute>(lifetimeEnv, "JetEnvironment/Loading", EnvironmentPartCatalogSet);
      // Injecting this JetEnvironment lets environment components take it as a constructor
      // argument, as ExtractProductCommandLineFromHostCommandLine does.
      myComponentContainer.Inject(this);

      myComponentContainer.ChainTo(new ProductDescriptorsComponentContainer(products));
      if (containerHostInfo != null)
        myComponentContainer.ChainTo(containerHostInfo);

      // Composition happens inside the constructor after all chaining, so Container is usable once
      // construction finishes.
      myComponentContainer.Compose();
    }


    private sealed class ProductDescriptorsComponentContainer : IComponentContainer
    {
      private readonly ICollectionEvents<IApplicationDescriptor> myProducts;

      public ProductDescriptorsComponentContainer([NotNull] ICollectionEvents<IApplicationDescriptor> products)
      {
        if (products == null)
          throw new ArgumentNullException("products");

        myProducts = products;
      }

      public IObjectDescriptor Resolve(Type type, IComponentDescriptor dependee)
      {
        return ResolveDynamic(type);
      }

      public IObjectDescriptor ResolveDynamic(Type type)
      {
        // Resolves only when exactly one product is present and its runtime type is assignable to
        // the requested type. With zero or several products, or a mismatched type, it returns
        // null.
        if (myProducts.Count == 1)
        {
          var version = myProducts.Single();
          if (type.IsAssignableFrom(version.GetType()))
          {
            return new ObjectComponentDescriptor(version);
          }
        }
        return null;
      }
    }
  }  
}
