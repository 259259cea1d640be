/*
 * Decides which products may run and starts each one that may. A set of allowed products is filled
 * from reports: a product is in it while its report's verdict is null, and is removed when that
 * verdict changes. Under the shell's read and write locks, every product entering the set gets its
 * own component container, which is published first as non-composed, then as composed, and
 * receives startup and shutdown notifications; when the product leaves the set, its lifetime ends
 * and these are undone. The two maps of published containers live in a separate component so
 * others can watch them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Env.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;
using JetBrains.Threading;
using JetBrains.Annotations;

namespace JetBrains.Application.Env
{
  /// <summary>
  /// Holds only the two observable maps of product containers; RunsProducts fills them, and each
  /// entry goes away when the lifetime it was added with ends.
  /// </summary>
  [EnvironmentComponent(Sharing.Common)]
  public class RunningProducts
  {
    /// <summary>
    /// Product containers of raw producs which are not yet ready or previously failed. 
    /// The WPF UI may still want to look at these containers, but other scenarios may not.
    /// </summary>
    [NotNull, Guard(Rgc.Guarded)] public readonly DictionaryEvents<IApplicationDescriptor, IComponentContainer> ProductContainersNonComposed;
    /// <summary>
    /// Product containers which have been composed.
    /// </summary>
    [NotNull, Guard(Rgc.Guarded)] public readonly DictionaryEvents<IApplicationDescriptor, IComponentContainer> ProductContainersComposed;


    public RunningProducts([NotNull] Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      ProductContainersNonComposed = new DictionaryEvents<IApplicationDescriptor, IComponentContainer>(lifetime, "RunsProducts::ProductContainersNonComposed").EnsureGuarded(ReentrancyGuard.Current);
      // Every add and remove in either map is logged against this component.
      ProductContainersNonComposed.LogChanges(lifetime, this);

      ProductContainersComposed = new DictionaryEvents<IApplicationDescriptor, IComponentContainer>(lifetime, "RunsProducts::ProductContainersComposed").EnsureGuarded(ReentrancyGuard.Current);
      ProductContainersComposed.LogChanges(lifetime, this);
    }

  }

  /// <summary>
  /// Aggregates all the reports about which product is allowed/denied to run. Further starts the products that have been allowed to run.
  /// </summary>
  [EnvironmentComponent(Sharing.Common)]
  public sealed partial class RunsProducts
  {
    /// <summary>
    /// Read-only outside this class: changes need the private token, and adds are rejected for
    /// products the environment does not know.
    /// </summary>
    [NotNull, Guard(Rgc.Guarded)] public readonly CollectionEvents<IApplicationDescriptor> ProductsAllowedToRun;

    /// <summary>
    /// Injected into each product container so its components can receive the product's filtered
    /// parts catalogue.
    /// </summary>
    public class ProductPartsCatalogSet
    {
      [NotNull] public readonly IPartsCatalogueSet PartsCatalogueSet;

      public ProductPartsCatalogSet([NotNull] IPartsCatalogueSet partsCatalogueSet)
      {
        if (partsCatalogueSet == null)
          throw new ArgumentNullException("partsCatalogueSet");
        PartsCatalogueSet = partsCatalogueSet;
      }
    }

    public class ProductConfigurations
    {
      [NotNull] public readonly AssemblyConfiguration[] Configurations;

      /// <summary>
      /// Defaults to no configurations at all.
      /// </summary>
      public ProductConfigurations()
        : this(EmptyArray<AssemblyConfiguration>.Instance)
      {
      }

      public ProductConfigurations([NotNull] AssemblyConfiguration[] configurations)
      {
        if (configurations == null)
          throw new ArgumentNullException("configurations");
        Configurations = configurations;
      }
    }

    #region used internally

    /// <summary>
    /// Shared key that unlocks writes to the read-only collections; only code in this class holds
    /// it.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken myReadonlyToken = new StandardPreconditions.ReadonlyToken("RunsProducts");


    public RunsProducts(
      [NotNull] Lifetime lifetime,
      [NotNull] IShellLocks locks,
      [NotNull] IEnumerable<IProductConfigurationsProvider> enumShellConfigProviders,
      [NotNull] IEnumerable<ReportsProductsAllowedToRun> arReportsProductsAllowedToRun,
      [NotNull] JetEnvironment environment,
      [NotNull] RunningProducts runningProducts)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (locks == null)
        throw new ArgumentNullException("locks");
      if (enumShellConfigProviders == null)
        throw new ArgumentNullException("enumShellConfigProviders");
      if (arReportsProductsAllowedToRun == null)
        throw new ArgumentNullException("arReportsProductsAllowedToRun");
      if (environment == null)
        throw new ArgumentNullException("environment");
      if (runningProducts == null)
        throw new ArgumentNullException("runningProducts");

      // Built before the run logic below subscribes to it, so the set exists when that
      // subscription is made.
      ProductsAllowedToRun = Init_CollectProductsAllowedToRun(
        lifetime,
        new CollectionEvents<ReportsProductsAllowedToRun>(lifetime, "TODO", arReportsProductsAllowedToRun.ToList(), true),
        locks,
        environment.Products);

      // Products are started, and torn down at lifetime end, only while both the read and the
      // write lock are held.
      WithRWLockedLifetime(
        lifetime,
        locks,
        lifetimeRWLocked => Init_RunWhenAllowed(
          lifetimeRWLocked,
          locks,
          enumShellConfigProviders,
          environment,
          ProductsAllowedToRun,
          runningProducts.ProductContainersNonComposed,
          runningProducts.ProductContainersComposed
          ));
    }

    [NotNull]
    private CollectionEvents<IApplicationDescriptor> Init_CollectProductsAllowedToRun(
      [NotNull] Lifetime lifetime,
      CollectionEvents<ReportsProductsAllowedToRun> collReportsProductsAllowedToRun,
      [NotNull] IThreading locks,
      [NotNull] ICollection<IApplicationDescriptor> allProductsInEnvironment
    )
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (locks == null)
        throw new ArgumentNullException("locks");
      if (allProductsInEnvironment == null)
        throw new ArgumentNullException("allProductsInEnvironment");

      var productsAllowedToRun = CollectionValidator.EnsureReadonly(
        new CollectionEvents<IApplicationDescriptor>(lifetime, "RunsProducts::ProductsToRun", new HashSet<IApplicationDescriptor>(), true)
          .EnsureGuarded(locks.ReentrancyGuard), myReadonlyToken);
      productsAllowedToRun.LogChanges(lifetime, this);

      // For each report and each value of its verdict, a null verdict means allowed: the product
      // is added for that verdict's lifetime, so when the verdict changes to a refusal that
      // lifetime ends and the product is removed.
      collReportsProductsAllowedToRun.ForEachItem(lifetime, (lifeTeller, teller) => teller.IsProductAllowedToRun.ForEachValue(lifeTeller, (lifeVerdict, verdict) =>
      {
        if (verdict == null)
          productsAllowedToRun.Add(lifeVerdict, teller.Product, myReadonlyToken);
      }));

      // Rejects adding a product the environment does not list by throwing before the collection
      // changes.
      productsAllowedToRun.BeforeAddRemove.Advise(lifetime, args =>
      {
        if (args.IsAdding)
          if (!allProductsInEnvironment.Contains(args.Value))
          {
            var ex = new InvalidOperationException("A product has been reported as allowed to run while it's not known to the Environment.");
            throw ex;
          }
      });
      return productsAllowedToRun;
    }


    /// <summary>
    /// Defines a lifetime nested in the given one whose start and end both run under the locks: the
    /// callback runs inside it when the bracket opens, and the nested lifetime is terminated under
    /// the same locks when the outer one closes.
    /// </summary>
    private static void WithRWLockedLifetime([NotNull] Lifetime lifetime, [NotNull] IShellLocks locks, [NotNull] Action<Lifetime> FInRWLockedLifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FInRWLockedLifetime == null)
        throw new ArgumentNullException("FInRWLockedLifetime");
      if (locks == null)
        throw new ArgumentNullException("locks");

      // The read lock is taken first and the write lock inside it, for both opening and closing.
      Action<Action> FExecLocked = F => locks.ExecuteWithReadLock(() => locks.ExecuteWithWriteLock(F));

      Lifetimes.Define(lifetime, null, (lifetimeRWLockedDefinition, lifetimeRWLocked) => lifetime.AddBracket(
      FOpening: () => FExecLocked(() => FInRWLockedLifetime(lifetimeRWLocked)),
      FClosing: () => FExecLocked(lifetimeRWLockedDefinition.Terminate)));
    }


    private static void Init_RunWhenAllowed(
      [NotNull] Lifetime lifetimeRWLocked,
      [NotNull] IShellLocks locks,
      [NotNull, ItemNotNull] IEnumerable<IProductConfigurationsProvider> enumShellConfigProviders,
      [NotNull] JetEnvironment environment,
      [NotNull] ICollectionEvents<IApplicationDescriptor> productsAllowedToRun,
      [NotNull] DictionaryEvents<IApplicationDescriptor, IComponentContainer> productContainersNonComposed,
      [NotNull] DictionaryEvents<IApplicationDescriptor, IComponentContainer> productContainersComposed)
    {
      if (locks == null)
        throw new ArgumentNullException("locks");
      if (enumShellConfigProviders == null)
        throw new ArgumentNullException("enumShellConfigProviders");
      if (environment == null)
        throw new ArgumentNullException("environment");
      if (lifetimeRWLocked == null)
        throw new ArgumentNullException("lifetimeRWLocked");
      if (productsAllowedToRun == null)
        throw new ArgumentNullException("productsAllowedToRun");
      if (productContainersNonComposed == null)
        throw new ArgumentNullException("productContainersNonComposed");
      if (productContainersComposed == null)
        throw new ArgumentNullException("productContainersComposed");

      
      // Each allowed product runs with a lifetime that ends when it is removed from the set or
      // when the locked lifetime ends, which undoes everything RunProduct registered on it.
      productsAllowedToRun.ForEachItem(lifetimeRWLocked, (lifetimeProduct, product) =>
        RunProduct(
          lifetimeProduct,
          product,
          enumShellConfigProviders,
          environment,
          productContainersNonComposed,
          productContainersComposed));
    }


    /// <summary>
    /// Builds, publishes and composes one product's container. Config names from all providers are
    /// merged and deduplicated before parsing, so a name listed by two providers is parsed once;
    /// the parsed configurations filter the environment's full parts catalogue for this product.
    /// </summary>
    private static void RunProduct(
      [NotNull] Lifetime lifetimeProduct,
      [NotNull] IApplicationDescriptor product,
      [NotNull] IEnumerable<IProductConfigurationsProvider> enumProgramConfigurationsProviders,
      [NotNull] JetEnvironment environment,
      [NotNull] IDictionaryEvents<IApplicationDescriptor, IComponentContainer> productsNonComposed,
      [NotNull] IDictionaryEvents<IApplicationDescriptor, IComponentContainer> productsComposed)
    {
      if (lifetimeProduct == null)
        throw new ArgumentNullException("lifetimeProduct");
      if (product == null)
        throw new ArgumentNullException("product");
      if (enumProgramConfigurationsProviders == null)
        throw new ArgumentNullException("enumProgramConfigurationsProviders");
      if (environment == null)
        throw new ArgumentNullException("environment");
      if (productsNonComposed == null)
        throw new ArgumentNullException("productsNonComposed");
      if (productsComposed == null)
        throw new ArgumentNullException("productsComposed");

      // Only the side effect of resolving these environment components matters; the resulting list
      // is discarded.
      Tmp_NotifyIBeforeProductStartup(environment.Container);


      // selecting configs
      var productConfigurations = new ProductConfigurations(
        enumProgramConfigurationsProviders.SelectMany(pro => pro.Configurations).Distinct().
        Select(sConfigName => product.AllAssembliesXml.ParseAssemblyConfiguration(sConfigName)).ToArray()
        );

      // Product-wide part filtering
      var partsCatalogueSetFiltered =
        product.FilterPartCatalogSetByConfiguration(lifetimeProduct, environment.FullPartCatalogSet,
          productConfigurations.Configurations);

      // Nested in the product lifetime; its definition is not kept, so the non-composed entry
      // lasts as long as the product.
      var lifetimeNonComposed = Lifetimes.Define(lifetimeProduct, null, null).Lifetime;

      // Components come only from the filtered catalogue and are further narrowed to the program
      // configuration guessed from the parsed configurations.
      var componentContainer = new CatalogueComponentContainer<ShellComponentAttribute>(lifetimeProduct, string.Format("Product({0})", product.ProductName), partsCatalogueSetFiltered)
        .Filter(new ProgramConfigurationPartFilter(productConfigurations.GuessProgramConfiguration()));

      // linking container to upper env's
      componentContainer.ChainTo(environment.Container);

      // announcing the config and product to the container
      componentContainer.Inject(product);
      // Together with the product descriptor above, these make the configurations and filtered
      // catalogue available to the product's components.
      componentContainer.Inject(productConfigurations);
      componentContainer.Inject(new ProductPartsCatalogSet(partsCatalogueSetFiltered));

      // Published before Compose so observers such as the UI can see the container while it
      // composes; if Compose throws, this entry stays and the composed one below is never added.
      productsNonComposed.Add(lifetimeNonComposed, new KeyValuePair<IApplicationDescriptor, IComponentContainer>(product, componentContainer), myReadonlyToken);

      componentContainer.Compose();

      // Published under the product lifetime only after Compose returns.
      productsComposed.Add(lifetimeProduct, new KeyValuePair<IApplicationDescriptor, IComponentContainer>(product, componentContainer), myReadonlyToken);


      // Registered last, so startup notifications see a fully composed container.
      Tmp_NotifyIComponentStartupShutdown(lifetimeProduct, componentContainer);
    }

    private static void Tmp_NotifyIBeforeProductStartup(IComponentContainer containerEnvironment)
    {
      // ToList forces the enumeration so the components are actually resolved.
      containerEnvironment.GetComponents<IBeforeProductStartup>().ToList();
    }

    /// <summary>
    /// Used strictly for non-composed components, per product.
    /// </summary>
    private static void Tmp_NotifyIComponentStartupShutdown(Lifetime lifetimeProduct, ComponentContainer containerProduct)
    {
      // Each component's call is wrapped so a failure is logged and the rest still run; the
      // component list is fetched again at shutdown rather than reused.
      lifetimeProduct.AddBracket(
        FOpening: () => containerProduct.GetComponents<IComponentStartupShutdown>().ForEach(css => Logger.Catch(css.OnAfterStartup)),
        FClosing: () => containerProduct.GetComponents<IComponentStartupShutdown>().ForEach(css => Logger.Catch(css.OnBeforeShutdown)));
    }

    #endregion

  }
}
