/*
 * Combines prioritized verdict sources into one live property. Its value is the verdict of the
 * first negative source in ascending priority order, or the default when every source is positive
 * or there are none. Create sorts the tellers live by priority, and BindPropToList mirrors that
 * order into a private list of ActiveTeller entries. UpdateActiveTellers walks that list,
 * activating tellers on demand until one answers negative and deactivating the tellers after it.
 * Tellers with larger priority values are queried only while all before them are positive. A
 * change in any active teller's property reruns the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  public static class ComposeVerdictWithPriority
  {
    /// <summary>
    /// One verdict source: FTell builds its live verdict property for a lifetime, and FIsPositive
    /// decides whether that verdict lets the next teller be asked.
    /// </summary>
    public class VerdictTeller<TVerdict>
    {
      public readonly double Priority;
      [NotNull]
      public readonly Func<Lifetime, IProperty<TVerdict>> FTell;
      public readonly Func<TVerdict, bool> FIsPositive;

      public VerdictTeller(double priority, [NotNull] Func<Lifetime, IProperty<TVerdict>> FTell, Func<TVerdict, bool> FIsPositive)
      {
       if (FTell == null) throw new ArgumentNullException("FTell");
       Priority = priority;
        this.FTell = FTell;
        this.FIsPositive = FIsPositive;
      }
    }

    /// <summary>
    /// Pairs a teller with its activation; ActiveState holds the nested lifetime definition and the
    /// property FTell returned, and is null while the teller is inactive.
    /// </summary>
    private class ActiveTeller<TVerdict>
    {
      [NotNull]
      public VerdictTeller<TVerdict> Teller;
      [CanBeNull]
      public JetTuple<LifetimeDefinition, IProperty<TVerdict>> ActiveState;
    }

    [NotNull]
    public static IProperty<TVerdict> Create<TVerdict>([NotNull] Lifetime lifetime, [NotNull] CollectionEvents<VerdictTeller<TVerdict>> tellers)
    {
      if(lifetime == null) throw new ArgumentNullException("lifetime");
      if(tellers == null) throw new ArgumentNullException("tellers");

      var propComposite = new Property<TVerdict>(lifetime,
       "ComposeVerdictWithPriority", default(TVerdict));

      // When the lifetime ends, the composite falls back to the default verdict.
      lifetime.AddAction(() => propComposite.Value = default(TVerdict));

      // Sorted ascending by Priority, so a teller with priority 1 is asked before one with
      // priority 2.
      var listTellers =
        tellers.OrderByLive(lifetime, Comparer.Create<VerdictTeller<TVerdict>>((α, β) => α.Priority.CompareTo(β.Priority)));

      BindPropToList(lifetime, propComposite, listTellers);

      return propComposite;
    }

    private static void BindPropToList<TVerdict>([NotNull] Lifetime lifetime, [NotNull] IProperty<TVerdict> propComposite, [NotNull] IListEvents<VerdictTeller<TVerdict>> listTellers)
    {
      if(lifetime == null) throw new ArgumentNullException("lifetime");
      if(propComposite == null) throw new ArgumentNullException("propComposite");
      if(listTellers == null) throw new ArgumentNullException("listTellers");
      
      // Kept in the same order and at the same indices as listTellers, so the add and remove
      // handlers can use args.Index directly.
      var knowntellers = new List<ActiveTeller<TVerdict>>();

      listTellers.AddRemove.Advise_Add(lifetime, args => {
        knowntellers.Insert(args.Index, new ActiveTeller<TVerdict> { Teller = args.Value });
      });
      listTellers.AddRemove.Advise_Remove(lifetime, args => {
        // Ending a removed teller's nested lifetime also ends its property subscription.
        if (knowntellers[args.Index].ActiveState != null)
          knowntellers[args.Index].ActiveState.A.Terminate();
        knowntellers.RemoveAt(args.Index);
      });
      // After any change to the list, activation and the composite value are recomputed.
      listTellers.AddRemove.Advise_NoAcknowledgement(lifetime, () => {
        UpdateActiveTellers(lifetime, knowntellers, propComposite);
      });

      UpdateActiveTellers(lifetime, knowntellers, propComposite);
    }

    /// <summary>
    /// Yields the first negative verdict among active tellers in list order, or the default when
    /// there is none.
    /// </summary>
    private static TVerdict UpdateActiveTellers_GetCompositeState<TVerdict>(IList<ActiveTeller<TVerdict>> tellers)
    {
      if (tellers.IsEmpty())
        return default(TVerdict);

      try {
        // An active last teller means every teller before it answered positive, so its verdict
        // alone decides: default if positive, otherwise its own value.
        var last = tellers.Last();
        if (last.ActiveState!=null)
          return last.Teller.FIsPositive(last.ActiveState.B.Value) ? default(TVerdict) : last.ActiveState.B.Value;
      } catch(Exception ex) {
        Logger.LogException(ex);
      }

      // Otherwise some earlier teller was negative and stopped the walk; e.g. verdicts positive,
      // negative X, inactive give X.
      for (int i = 0; i < tellers.Count; i++) {
        if (tellers[i].ActiveState == null) {
          Logger.LogException(new InvalidOperationException("There is an inactive teller without a perceeding negative teller."));
          return default(TVerdict);
        }

        if (!tellers[i].Teller.FIsPositive(tellers[i].ActiveState.B.Value))
          return tellers[i].ActiveState.B.Value;
      }

      Logger.LogException(new InvalidOperationException("The last teller has not been asked yet, but we failed to find any negative tellers in the list."));
      return default(TVerdict);
    }

    /// <summary>
    /// ask_next stays true while every teller so far is positive. The first negative one sets it to
    /// false; after that, active tellers are deactivated and inactive ones stay inactive.
    /// </summary>
    private static void UpdateActiveTellers<TVerdict>(Lifetime lifetimeComponent, List<ActiveTeller<TVerdict>> tellers, IProperty<TVerdict> propComposite)
    {
      bool ask_next = true;
      foreach (var tiPr in tellers) {
        if (tiPr.ActiveState == null) {
          if(ask_next)
            ask_next = tiPr.Teller.FIsPositive(UpdateActiveTellers_Activate(lifetimeComponent, tiPr, () => UpdateActiveTellers(lifetimeComponent, tellers, propComposite)).Value);
        } else {
          if (ask_next)
            ask_next = tiPr.Teller.FIsPositive(tiPr.ActiveState.B.Value);
          else {
            var lt = tiPr.ActiveState.A;
            // ActiveState is cleared before the lifetime is ended, so the entry reads as inactive
            // from then on.
            tiPr.ActiveState = null;
            lt.Terminate();
          }
        }
      }

      propComposite.Value = UpdateActiveTellers_GetCompositeState(tellers);
    }

    [NotNull]
    private static IProperty<TVerdict> UpdateActiveTellers_Activate<TVerdict>(Lifetime lifetimeComponent, ActiveTeller<TVerdict> teller, Action FUpdateOnPropChange)
    {
      // A teller may be activated only from the inactive state.
      if(teller.ActiveState!=null)
        throw new InvalidOperationException("Cannot activate an already-activated teller.");

      IProperty<TVerdict> prop = null;
      // The nested lifetime is defined under the component lifetime. Its definition is stored so
      // that deactivation or removal can end it, and with it the property's thread check and
      // change subscription.
      Lifetimes.Define(lifetimeComponent, null, (definitionLifetimeActiveTeller, lifetimeActiveTeller) => {
        teller.ActiveState = JetTuple.Of(definitionLifetimeActiveTeller, prop = teller.Teller.FTell(lifetimeActiveTeller));
        // Ties the property to the thread that activates the teller, for as long as the teller
        // stays active.
        PropertyValidator.CreateThreadAffinityValidator(prop, lifetimeActiveTeller, System.Threading.Thread.CurrentThread);
        prop.Change.Advise_NoAcknowledgement(lifetimeActiveTeller, FUpdateOnPropChange);
      });
      return prop;
    }
  }
}
