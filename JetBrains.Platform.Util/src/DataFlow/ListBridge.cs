/*
 * Mirrors an observable source list into a target list, passing each source item through a filter
 * and a converter. myIndexMapping holds one entry per source index: the target index of its
 * converted item, or -1 when the item was filtered out or its add failed. The source add and
 * remove handlers change the target through Modify with the stored cookie. A target add/remove
 * handler shifts the stored indices, so the mapping follows any target change. With
 * MappingInfo.TwoWay, a bidirectional map also pairs each source item with its converted item, and
 * all handlers stay subscribed for the constructor's lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  public class ListBridge<TSource, TTarget>
  {
    [NotNull]
    private readonly Func<TSource, TTarget> myFuncConverter;

    [NotNull]
    private readonly Func<TSource, bool> myFuncFilter;

    [NotNull]
    private readonly List<int> myIndexMapping = new List<int>();

    /// <summary>
    /// Null when the mapping mode is None; HaveMappingInfo tests exactly this.
    /// </summary>
    private readonly BidirectionalMap<TSource, TTarget> myMapItems;

    [NotNull] 
    private readonly IListEvents<TSource> mySource;
    [NotNull]
    private readonly IListEvents<TTarget> myTarget;

    /// <summary>
    /// Passed unchanged to every target Modify call.
    /// </summary>
    [CanBeNull]
    private readonly object myTargetModificationCookie;

    public ListBridge(
      [NotNull] Lifetime lifetime,
      [NotNull] IListEvents<TSource> source,
      [NotNull] IListEvents<TTarget> target,
      [NotNull] Func<TSource, TTarget> funcConverter,
      [NotNull] Func<TSource, bool> funcFilter,
      ListBridge.MappingInfo mappinginfo,
      [CanBeNull] object oTaregtModificationCookie)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      if (funcConverter == null) throw new ArgumentNullException("funcConverter");
      if (funcFilter == null) throw new ArgumentNullException("funcFilter");

      mySource = source;
      myTarget = target;
      myFuncConverter = funcConverter;
      myFuncFilter = funcFilter;
      myTargetModificationCookie = oTaregtModificationCookie;

      switch (mappinginfo)
      {
      case ListBridge.MappingInfo.None:
        myMapItems = null;
        break;
      case ListBridge.MappingInfo.TwoWay:
        myMapItems = new BidirectionalMap<TSource, TTarget>();
        break;
      default:
        // Any value other than None and TwoWay is rejected before anything is subscribed.
        throw new ArgumentOutOfRangeException("mappinginfo", mappinginfo, "Unsupported mode.");
      }

      // Called last, so the handlers see every field already set.
      Init(lifetime);
    }

    public bool HaveMappingInfo
    {
      get { return myMapItems != null; }
    }

    [NotNull]
    public IDictionary<TSource, TTarget> MapSourceToTarget
    {
      get
      {
        // Only TwoWay bridges can serve the map; a None bridge throws NotSupportedException here.
        if (!HaveMappingInfo)
          throw new NotSupportedException("This bridge is not set up to maintain the mapping info.");

        return myMapItems.LeftToRight;
      }
    }

    [NotNull]
    public IDictionary<TTarget, TSource> MapTargetToSource
    {
      get
      {
        if (!HaveMappingInfo)
          throw new NotSupportedException("This bridge is not set up to maintain the mapping info.");

        return myMapItems.RightToLeft;
      }
    }

    [NotNull]
    public IListEvents<TSource> Source
    {
      get { return mySource; }
    }

    [NotNull]
    public IListEvents<TTarget> Target
    {
      get { return myTarget; }
    }

    private void Init(Lifetime lifetime)
    {
      lifetime.AddAction(() => { 
                               });
      lifetime.AddAction(() => { 
                               });

      myTarget.AddRemove.Advise(lifetime, args =>
      {
        // Target changes shift the stored indices. After an add at index 1, mapping [0, -1, 1]
        // becomes [0, -1, 2]. A removal at index 1 turns an entry equal to 1 into -1 and lowers
        // the entries above it. Entries of -1 are left alone as long as the event index is not
        // negative.
        int inc = args.Action == AddRemove.Add ? 1 : -1;

        int nCount = myIndexMapping.Count;
        int nIndex = args.Index;
        bool bRemove = (args.Action == AddRemove.Remove);

        for (int n = 0; n < nCount; n++)
        {
          if (myIndexMapping[n] == nIndex && bRemove)
          {
            myIndexMapping[n] = -1;
            if (HaveMappingInfo)
            {
              // The target item removed from a mapped position loses its map pair; a missing pair
              // is logged, not thrown.
              if (myMapItems.ContainsRight(args.Value))
              {
                myMapItems.RemoveRight(args.Value);
              }
              else
              {
                var ioe = new InvalidOperationException(
                  "We're removing a mapped item from the target list, but there's no mapping information available for it already.");
                Logger.LogException(ioe);
              }
            }
          }
          else if (myIndexMapping[n] >= nIndex)
            myIndexMapping[n] += inc;
        }
      });

      mySource.AddRemove.Advise_Add(lifetime, args =>
      {
        var item = args.Value;
        var nIndexSrc = args.Index;

        if (HaveMappingInfo)
        {
          // An item already in the map is logged and its old pair dropped, so this add can record
          // it again.
          if (MapSourceToTarget.ContainsKey(item))
          {
            Logger.LogException(new InvalidOperationException("Duplicate source list item."));
            myMapItems.RemoveLeft(item);
          }
        }

        int nIndexDst = -1;
        if (myFuncFilter(item))
        {
          // The new item goes before the target item of the next mapped source item. With mapping
          // [0, -1, -1, 1] and an insert at source index 1, entries 1 and 2 are skipped and target
          // index 1 is used. When no mapped item follows, the item is appended at the target's
          // Count.
          int n = nIndexSrc;
          while (n < myIndexMapping.Count && myIndexMapping[n] == -1)
            n++;
          nIndexDst = n < myIndexMapping.Count ? myIndexMapping[n] : myTarget.Count;
        }

        var converted = default(TTarget);
        if (nIndexDst != -1)
        {
          try
          {
            // With the default converter, an item of an unrelated type throws InvalidCastException
            // here; it is caught and logged, and the item is left unmapped.
            converted = myFuncConverter(item);

            if (nIndexDst != -1 && HaveMappingInfo)
              myMapItems.Add(item, converted);

            // A false result from Modify means the target refused the add, so the item is recorded
            // as unmapped.
            if (!myTarget.Modify(AddRemove.Add, converted, nIndexDst, myTargetModificationCookie))
              nIndexDst = -1;
          }
          catch (Exception ex)
          {
            nIndexDst = -1;
            Logger.LogException(ex);
          }

          // Drops any pair recorded before a failed conversion or add, keeping the map in line
          // with the -1 entry.
          if (nIndexDst == -1 && HaveMappingInfo)
            myMapItems.RemoveLeft(item);
        }

        // Inserted only after the target was modified, so if the target's add handler runs for
        // this change, it shifts only the entries already present.
        myIndexMapping.Insert(nIndexSrc, nIndexDst);
      });

      mySource.AddRemove.Advise_Remove(lifetime, args =>
      {
        var item = args.Value;
        var nIndexSrc = args.Index;
        // The target index is read before the entry is removed; the entry goes in every case, so
        // the mapping keeps the source list's length.
        var nIndexDst = myIndexMapping[nIndexSrc];

        myIndexMapping.RemoveAt(nIndexSrc);

        if (nIndexDst == -1)
        {
          // item is filtered out.
          if (HaveMappingInfo)
            if (myMapItems.ContainsLeft(item))
            {
              myMapItems.RemoveLeft(item);
              Logger.LogException(new InvalidOperationException(
                "While removing the left item that has no index mapping, we've encountered an item mapping for it in the map."));
            }
          return;
        }

        // A stored index past the target's end means the mapping and the target disagree; this
        // throws instead of removing the wrong item.
        if (nIndexDst >= myTarget.Count)
          throw new InvalidOperationException("The target index of the index mapping is invalid.");

        // Read before removal so it can be checked against the map pair afterwards.
        var unconverted = myTarget[nIndexDst];

        try
        {
          // A failing removal is only logged, and the map is still cleaned up below.
          myTarget.Modify(AddRemove.Remove, default(TTarget), nIndexDst, myTargetModificationCookie);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        if (HaveMappingInfo)
        {
          if (!myMapItems.ContainsLeft(item))
          {
            Logger.LogException(new InvalidOperationException(
              "According to the index map, there's a mapping; however, there's no such source item in the items map."));
            return;
          }
          // A mismatch is only logged; the pair is removed either way.
          if (!Equals(myMapItems.GetRightByLeft(item), unconverted))
            Logger.LogException(new InvalidOperationException(
              "The item mapping renders a target item different from that obtained thru the index."));
          myMapItems.RemoveLeft(item);
        }
      });
    }
  }

  public static class ListBridge
  {
    /// <summary>
    /// None keeps only the index mapping; TwoWay also keeps a source-to-target map, reachable
    /// through MapSourceToTarget and MapTargetToSource.
    /// </summary>
    public enum MappingInfo
    {
      None,
      TwoWay
    }

    public static ListBridge<TSource, TTarget>
      BridgeInto<TSource, TTarget>(
      [NotNull] this IListEvents<TSource> source,
      [NotNull] Lifetime lifetime,
      [NotNull] IListEvents<TTarget> target,
      [NotNull] Func<TSource, TTarget> funcConverter = null,
      Func<TSource, bool> funcFilter = null,
      MappingInfo mappinginfo = MappingInfo.None,
      object cookie = null)
    {
      // Without a converter, each item is cast through object to TTarget, which throws for items
      // whose runtime type is not a TTarget.
      return new ListBridge<TSource, TTarget>(
        lifetime,
        source,
        target,
        funcConverter ?? (arg => (TTarget)(object)arg),
        funcFilter ?? JetFunc<TSource>.True,
        mappinginfo,
        cookie);
    }
  }
}
