/*
 * Chains the menu filters held in Filters between this container's own input and output item
 * streams. It rebuilds the chain whenever the list changes, forwards incoming delete, execute and
 * expand events straight to each filter, and keeps IsBusy true while any filter is busy. Each
 * rebuild runs under a fresh lifetime from myPushFilterLinks, which is separate from the parent
 * lifetime.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;

namespace JetBrains.UI.PopupMenu.Impl
{
  /// <summary>
  /// Provides <see cref="IMenuItemsFilter"/> methods usable for sequential building of menus.
  /// </summary>
  /// <remarks>
  /// Nested "branching" <see cref="IMenuItemsFilter"/>'s are implemented by usage
  /// of <see cref="Filters"/>.
  /// </remarks>
  public class MenuItemsContainer : MenuItemsFilter, IMenuItemsContainer
  {
    readonly IListEvents<IMenuItemsFilter> myFilters;
    readonly SequentialLifetimes myPushFilterLinks;

    public MenuItemsContainer([NotNull] Lifetime lifetime)
      : base(lifetime, "MenuItemsContainer")
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myPushFilterLinks = new SequentialLifetimes(lifetime);
      myFilters = new ListEvents<IMenuItemsFilter>(lifetime, "MenuItemFilters");
      
      InitDataFlow(lifetime);
    }
    void InitDataFlow(Lifetime lifetime)
    {
      // ReSharper disable PossibleNullReferenceException

      // Add/remove filters
      Filters.AddRemove.Advise(lifetime, args =>
        {
          // A removal triggers a rebuild only on its notification where IsAcknowledging is false.
          if (args.IsAcknowledging && args.IsRemoving)
            return;

          myPushFilterLinks.Next(lifeNext =>
            {
              // With no filters, the input items pass straight to the output items.
              if (Filters.Count == 0)
              {
                // Go directly
                InputItems.FlowInto(lifeNext, OutputItems);
              }
              else
              {
                // Go through the filters

                IMenuItemsFilter prev = null;
                foreach (var filter in Filters)
                {
                  if (prev != null)
                    prev.OutputItems.FlowInto(lifeNext, filter.InputItems);
                  prev = filter;
                }

                InputItems.FlowInto(lifeNext, Filters[0].InputItems);
                Filters[Filters.Count - 1].OutputItems.FlowInto(lifeNext, OutputItems);
              }
            });
        });

      // Subscribe for unfiltered events
      
      Filters.ForEachItem(lifetime, (lifeFilter, filter) =>
        {
          // These events bypass the chain: every filter receives them directly, linked for that
          // filter's own lifetime.
          IncomingDelete.FlowInto(lifeFilter, filter.IncomingDelete);
          IncomingExecute.FlowInto(lifeFilter, filter.IncomingExecute);
          IncomingExpand.FlowInto(lifeFilter, filter.IncomingExpand);
        });

      // Recalculate IsBusy

      SimpleSignal sigBusyChanged = new SimpleSignal(lifetime, "BusyChanged");
      Filters.ForEachItem(lifetime, (lifeFilter, filter) =>
        {
          filter.IsBusy.Change.FlowInto(lifeFilter, sigBusyChanged);
        });
      // List changes also trigger a recompute, so removing the only busy filter clears IsBusy.
      Filters.AddRemove.FlowInto(lifetime, sigBusyChanged);
      sigBusyChanged.Advise(lifetime, () =>
        {
          // An empty filter list yields false.
          IsBusy.Value = Filters.Any(filter => filter.IsBusy.Value);
        });

      // ReSharper restore PossibleNullReferenceException
    }

    public IListEvents<IMenuItemsFilter> Filters
    {
      get { return myFilters; }
    }
  }
}
