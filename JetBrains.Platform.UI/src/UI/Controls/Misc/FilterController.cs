/*
 * Holds a fixed list of filter values and tracks which of them are applied. Each value, plus a
 * leading "All" entry with a null value, is exposed as a bindable FilterItem. A FilterItem keeps
 * no state of its own: its IsApplied getter and setter call back into the controller, which owns
 * the applied list. Every change made through OnSet refreshes IsApplied on all items, notifies
 * ActiveFilterItems and invokes the FiltersChanged subscribers. An empty applied list means no
 * filtering: "All" reads as applied, and CheckAny accepts everything.
 */
namespace JetBrains.UI.Controls.Misc
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using JetBrains.Annotations;
  using JetBrains.UI.Avalon.TreeListView;
  using JetBrains.Util;

  public class FilterController<FilterItemType> : ObservableObject
    where FilterItemType : class
  {
    /// <summary>
    /// Starts as an empty delegate, so it can be invoked without a null check even when nothing has
    /// subscribed.
    /// </summary>
    private Action myFiltersChanged = () => {};

    private readonly List<FilterItemType> myFilterOptions;

    [NotNull]
    private readonly List<FilterItemType> myAppliedFilters = new List<FilterItemType>();

    [NotNull]
    private readonly List<FilterItem> myFilterItems;

    private bool myAllowMultipleActiveItems = true;


    public FilterController([NotNull] IEnumerable<FilterItemType> filterOptions,
                            [NotNull] Func<FilterItemType, string> displayText)
    {
      myFilterOptions = filterOptions.ToList();
      // Each item's display text is computed once, here.
      myFilterItems = myFilterOptions.Select(value => new FilterItem(displayText, value, this)).ToList();

      // add empty filter at top
      myFilterItems.Insert(0, new FilterItem(_ => "All", null, this));
    }


    /// <summary>
    /// Gets or sets a value indicating weather multi filter active status is enabled.
    /// </summary>
    public bool AllowMultipleActiveItems
    {
      get
      {
        return myAllowMultipleActiveItems;
      }
      set
      {
        myAllowMultipleActiveItems = value;
        // Changing the mode clears every applied filter, because OnSet with a null item acts like
        // choosing "All", and then notifies listeners.
        OnSet(null, true);

        OnPropertyChanged("AllowMultipleActiveItems");
      }
    }


    public event Action FiltersChanged
    {
      add
      {
        myFiltersChanged += value;
      }
      remove
      {
        myFiltersChanged -= value;
      }
    }


    [NotNull]
    public IEnumerable<FilterItem> FilterItems
    {
      get
      {
        return myFilterItems;
      }
    }

    [NotNull]
    public IEnumerable<FilterItem> ActiveFilterItems
    {
      get
      {
        return myFilterItems.Where(item => item.IsApplied);
      }
    }

    [NotNull]
    public IEnumerable<FilterItemType> AppliedFilters
    {
      get
      {
        return myAppliedFilters;
      }
    }

    public bool CheckAny(IEnumerable<FilterItemType> toCheck)
    {
      // True if any applied filter equals any value in toCheck. For example, applied {A} with
      // toCheck {B, A} gives true. toCheck is enumerated again for each applied filter.
      return AppliedFilters.IsEmpty() || AppliedFilters.Any(filter => toCheck.Any(a => Equals(a, filter)));
    }


    private bool OnGet(FilterItem filterItem)
    {
      // "All" (null value) is applied exactly when nothing else is; any other item is applied when
      // its value is in the list.
      return AppliedFilters.IsEmpty() && filterItem.Value == null || AppliedFilters.Contains(filterItem.Value);
    }

    private void OnSet(FilterItem filterItem, bool newValue)
    {
      // Touching "All" clears the list whatever newValue is. Since "All" then reads as applied
      // again, it cannot be switched off directly.
      if (filterItem == null || filterItem.Value == null)
      {
        myAppliedFilters.Clear();
      }
      else
      {
        // Single-selection mode drops the previous choice first, so unchecking in this mode leaves
        // the list empty.
        if (!AllowMultipleActiveItems)
        {
          myAppliedFilters.Clear();
        }

        if (!newValue)
        {
          myAppliedFilters.Remove(filterItem.Value);
        }
        else
        {
          myAppliedFilters.Add(filterItem.Value);
        }
      }

      // All items are refreshed because one change can flip others, such as "All" and the
      // previously chosen item.
      myFilterItems.ForEach(view => view.RaiseChange());
      OnPropertyChanged("ActiveFilterItems");

      myFiltersChanged();
    }

    public class FilterItem : ObservableObject
    {
      private readonly FilterController<FilterItemType> myParent;


      public FilterItem([NotNull] Func<FilterItemType, string> display, FilterItemType value, [NotNull] FilterController<FilterItemType> parent)
      {
        myParent = parent;

        Value = value;
        DisplayText = display(value);
      }


      [UsedImplicitly]
      [NotNull]
      public string DisplayText { get; private set; }

      [UsedImplicitly]
      public bool IsApplied
      {
        get
        {
          return myParent.OnGet(this);
        }
        set
        {
          // Unchanged values return early, so OnSet runs only on real toggles.
          if (IsApplied == value)
            return;

          myParent.OnSet(this, value);
        }
      }

      public FilterItemType Value { get; private set; }


      public void RaiseChange()
      {
        OnPropertyChanged("IsApplied");
      }
    }
  }
}
