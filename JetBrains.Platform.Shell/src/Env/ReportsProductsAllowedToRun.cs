/*
 * Publishes one property, IsProductAllowedToRun, whose verdict is composed from all
 * IProductCanBeStarted validators for the product. The constructor copies the validators into a
 * hash-set-backed event collection. Init_ComposeProperty then maps each validator to a
 * VerdictTeller holding its priority, a factory for its guarded verdict property, and a test that
 * counts only an Affirmative resolution as a pass. ComposeVerdictWithPriority combines those
 * tellers into the final property.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Application.Env
{
  [EnvironmentComponent(Sharing.Product)]
  public sealed class ReportsProductsAllowedToRun
  {
    [NotNull] public readonly IApplicationDescriptor Product;

    [NotNull] public readonly IProperty<ProductCanBeStartedVerdict> IsProductAllowedToRun;

    public ReportsProductsAllowedToRun([NotNull] Lifetime lifetime, [NotNull] IEnumerable<IProductCanBeStarted> canstart, [NotNull] IApplicationDescriptor product, [NotNull] IThreading threading)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (canstart == null) throw new ArgumentNullException("canstart");
      if (product == null) throw new ArgumentNullException("product");
      if (threading == null) throw new ArgumentNullException("threading");

      Product = product;

      // Converting to a hash set drops a validator that is listed twice.
      var productvalidators = new CollectionEvents<IProductCanBeStarted>(lifetime, "JetEnvironment::IProductCanBeStarted[]", EnumerableExJet.ToHashSet(canstart), true);
      productvalidators.LogChanges(lifetime, this);

      IsProductAllowedToRun = Init_ComposeProperty(lifetime, productvalidators, threading);
    }

    [NotNull]
    private static IProperty<ProductCanBeStartedVerdict> Init_ComposeProperty(Lifetime lifetime, ICollectionEvents<IProductCanBeStarted> productvalidators, IThreading threading)
    {
      var tellers = new CollectionEvents<ComposeVerdictWithPriority.VerdictTeller<ProductCanBeStartedVerdict>>(lifetime, "JetEnvironment::IProductCanBeStarted[]/Teller");

      productvalidators.FlowInto(lifetime, tellers, validator =>
        new ComposeVerdictWithPriority.VerdictTeller<ProductCanBeStartedVerdict>(
          validator.Priority, 
          lifeTeller => validator.CreateCanBeStarted(lifeTeller).EnsureGuarded(lifeTeller, threading.ReentrancyGuard),
          verdict => verdict.Resolution == ProductCanBeStartedResolution.Affirmative)
        );

      // The composed property is guarded with the same reentrancy guard as the individual
      // verdicts.
      return ComposeVerdictWithPriority.Create(lifetime, tellers).EnsureGuarded(lifetime, threading.ReentrancyGuard);
    }
  }
}
