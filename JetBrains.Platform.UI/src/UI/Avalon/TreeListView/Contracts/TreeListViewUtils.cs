/*
 * Adapts plain delegates to the tree list's sort and filter contracts and holds options for node
 * state providers. SortDescriptor.Create turns a typed comparer into a descriptor whose comparison
 * is the same for every parent and orders items of the given type before all other objects.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public class DelegateSortDescriptor : ISortDescriptor
  {
    public DelegateSortDescriptor(Func<object, Comparison<object>> comparitionFactory)
    {
      ComparitionFactory = comparitionFactory;
    }

    public Func<object, Comparison<object>> ComparitionFactory { get; set; }

    /// <summary>
    /// The factory is called with the parent on each request, so a comparison can differ from one
    /// parent node to another.
    /// </summary>
    public Comparison<object> GetComparision([NotNull] object parent)
    {
      return ComparitionFactory(parent);
    }
  }

  public static class SortDescriptor
  {
    [NotNull]
    public static ISortDescriptor Create<TItem>([NotNull] Func<TItem, TItem, int> FComparer)
    {
      if (FComparer == null)
        throw new ArgumentNullException("FComparer");

      
      return new DelegateSortDescriptor(
        parent => delegate(object oα, object oβ)
          {
            // For mixed types, -true.CompareTo(false) is -1, so a TItem sorts ahead of any other
            // object; two objects that are not TItem compare as equal.
            bool αType = oα is TItem;
          bool βType = oβ is TItem;

          if (αType != βType)
            return -αType.CompareTo(βType);
          
          if (!αType)
            return 0;

          return FComparer((TItem) oα, (TItem) oβ);          
        });
    }

    public static readonly ISortDescriptor IComparableSortDescriptor =
      Create<IComparable>((α, β) => α.CompareTo(β));
  }

  public class DelegateFilterDescriptor : IFilterDescriptor
  {
    public DelegateFilterDescriptor(Predicate<object> predicate)
    {
      Predicate = predicate;
    }

    public Predicate<object> Predicate { get; set;}

    public bool PassesFilter([NotNull] object target)
    {
      return Predicate(target);
    }
  }

  public class DelegateFilterDescriptor<TItem> : IFilterDescriptor
  {
    public DelegateFilterDescriptor(Predicate<TItem> predicate)
    {
      Predicate = predicate;
    }

    public Predicate<TItem> Predicate { get; set;}

    public bool PassesFilter([NotNull] object target)
    {
      // Objects of another type, and null, fail without reaching the predicate.
      if (!(target is TItem))
        return false;

      return Predicate((TItem) target);
    }
  }

  public class TreeNodeStateProviderOptions
  {
    public readonly bool AutoExpandSingleChild;
    private readonly Func<object, bool> myExpandNodeInitially;
    public TreeNodeStateProviderOptions(bool autoExpandSingleChild, [CanBeNull] Func<object, bool> expandNodeInitially)
    {
      AutoExpandSingleChild = autoExpandSingleChild;
      myExpandNodeInitially = expandNodeInitially;
    }    
    
    [NotNull]
    public Func<object, bool> ExpandNodeInitially
    {
      // Falls back to JetFunc<object>.False when no function was given, so callers need no null
      // check.
      get { return myExpandNodeInitially ?? JetFunc<object>.False; }
    }    
  }
}
