using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// A special class intended to implement collection mapping and synchronization.
  /// </summary>
  /// <typeparam name="TSource">The type of the items in the source collection.</typeparam>
  /// <typeparam name="TTarget">The type of the items in the target collection.</typeparam>
  [DebuggerStepThrough]
  public class CollectionBridge<TSource, TTarget>
  {
    [NotNull]
    private readonly Func<TSource, TTarget> myFuncConverter;
    [CanBeNull]
    private BidirectionalMap<TSource, TTarget> myMapBothWays;
    [NotNull]
    private readonly CollectionBridge.MappingInfo myMappingInfo;
    [CanBeNull]
    private Dictionary<TSource, TTarget> myMapSourceToTarget;
    [NotNull]
    private readonly ICollectionEvents<TSource> mySource;
    [NotNull]
    private readonly ICollectionEvents<TTarget> myTarget;
    [CanBeNull]
    private readonly object myTargetModificationCookie;

    /// <summary>
    /// Both maps and the source subscription are bound to the lifetime, so the bridge stops
    /// reacting and clears its map when the lifetime ends. Items already placed in the target are
    /// left there.
    /// </summary>
    public CollectionBridge(
      [NotNull] Lifetime lifetime,
      CollectionBridge.MappingInfo mappinginfo,
      [NotNull] ICollectionEvents<TSource> source,
      [NotNull] ICollectionEvents<TTarget> target,
      [NotNull] Func<TSource, TTarget> funcConverter,
      [CanBeNull] object oTaregtModificationCookie)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // Init and every mapping switch rely on the mode being one of the two declared values.
      // Checking it here means a cast integer fails at construction rather than on the first
      // source event.
      if (!Enum.IsDefined(typeof (CollectionBridge.MappingInfo), mappinginfo))
        throw new ArgumentOutOfRangeException("mappinginfo");
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      if (funcConverter == null) throw new ArgumentNullException("funcConverter");

      myMappingInfo = mappinginfo;
      mySource = source;
      myTarget = target;
      myFuncConverter = funcConverter;
      myTargetModificationCookie = oTaregtModificationCookie;

      Init(lifetime);
    }

    /// <summary>
    /// If set to <c>true</c>, a target item can be removed from 
    /// the bridged collection. Otherwise, such a removal will result in throwing an exception.
    /// </summary>
    public bool AllowForeignTargetRemovals { get; set; }

    public CollectionBridge.MappingInfo MappingInfo
    {
      get { return myMappingInfo; }
    }

    [NotNull]
    public IDictionary<TSource, TTarget> MapSourceToTarget
    {
      get
      {
        // Only the map that matches the mode is ever created, so this switch must stay in step
        // with the one in Init. In SourceToTarget mode the caller gets a read-only view, not the
        // live dictionary.
        switch (this.MappingInfo)
        {
          case CollectionBridge.MappingInfo.SourceToTarget:
            return myMapSourceToTarget.AsReadOnly();
          case CollectionBridge.MappingInfo.BothWays:
            return myMapBothWays.LeftToRight;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    [NotNull]
    public IDictionary<TTarget, TSource> MapTargetToSource
    {
      get
      {
        // Reverse lookup exists only in BothWays mode, because SourceToTarget keeps no
        // target-to-source index.
        switch (this.MappingInfo)
        {
          case CollectionBridge.MappingInfo.SourceToTarget:
            throw new NotSupportedException(
              "According to the mapping mode, only source-to-target mapping is maintained.");
          case CollectionBridge.MappingInfo.BothWays:
            return myMapBothWays.RightToLeft;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    [NotNull]
    public ICollectionEvents<TSource> Source
    {
      get { return mySource; }
    }

    [NotNull]
    public ICollectionEvents<TTarget> Target
    {
      get { return myTarget; }
    }

    private void Init(Lifetime lifetime)
    {
      switch (this.MappingInfo)
      {
        case CollectionBridge.MappingInfo.SourceToTarget:
          myMapSourceToTarget = new Dictionary<TSource, TTarget>();
          myMapBothWays = null;
          // The lifetime action empties the map when the lifetime ends, so the bridge no longer
          // holds references to source or target items.
          lifetime.AddAction(myMapSourceToTarget.Clear);
          break;

        case CollectionBridge.MappingInfo.BothWays:
          myMapSourceToTarget = null;
          myMapBothWays = new BidirectionalMap<TSource, TTarget>();
          lifetime.AddAction(myMapBothWays.Clear);
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }

      // This handler runs once per source add or remove. It updates the map before touching the
      // target, so a removal can still find the converted item after it has left the map.
      Action<AddRemoveEventArgs<TSource>> onsourceChange = args =>
        {
          var targetSource = args.Value;
          // Membership is checked through MapSourceToTarget so that it works in either mode.
          // Adding a source item twice, or removing one that was never mapped, throws before the
          // converter or the target is touched.
          bool currentlyMappedTo = MapSourceToTarget.ContainsKey(targetSource);
          bool shouldMapTo = args.Action == AddRemove.Add;

          if (shouldMapTo == currentlyMappedTo)
            throw new InvalidOperationException(
              "Inconsistent mapping state. Maybe the item has already been added to the collection?");

          TTarget targetTarget;
          switch (args.Action)
          {
            case AddRemove.Add:
              // The converter runs once per add, and its result is what gets stored. A later
              // removal reuses that stored instance instead of converting again, so the target is
              // asked to remove the same object it was given.
              targetTarget = myFuncConverter(targetSource);
              switch (this.MappingInfo)
              {
                case CollectionBridge.MappingInfo.SourceToTarget:
                  // Dictionary.Add throws on a duplicate key. The consistency check above should
                  // already rule that out.
                  myMapSourceToTarget.Add(targetSource, targetTarget);
                  break;
                case CollectionBridge.MappingInfo.BothWays:
                  myMapBothWays.Add(targetSource, targetTarget);
                  break;
                default:
                  throw new ArgumentOutOfRangeException();
              }

              break;

            case AddRemove.Remove:
              switch (this.MappingInfo)
              {
                case CollectionBridge.MappingInfo.SourceToTarget:
                  // The target item is read before the entry is removed. Swapping these two steps
                  // would lose the item the target must drop.
                  targetTarget = myMapSourceToTarget[targetSource];
                  myMapSourceToTarget.Remove(targetSource);
                  break;
                case CollectionBridge.MappingInfo.BothWays:
                  targetTarget = myMapBothWays.GetRightByLeft(targetSource);
                  myMapBothWays.RemoveLeft(targetSource);
                  break;
                default:
                  throw new ArgumentOutOfRangeException();
              }

              break;

            default:
              throw new ArgumentOutOfRangeException();
          }

          // If the target no longer holds the item, someone else removed it. The mapping has
          // already been dropped, so the source removal still completes. Whether that is an error
          // depends only on AllowForeignTargetRemovals.
          if (args.IsRemoving && !Target.Contains(targetTarget))
          {
            if (!AllowForeignTargetRemovals)
              throw new InvalidOperationException(
                "The bridged item {0} has been removed from the target collection by a third-party, ".FormatEx(
                  targetTarget.QuoteIfNeeded()) +
                "which is not allowed by the collection bridge configuration.");
            return;
          }

          // The cookie is passed through so target listeners can tell changes made by this bridge
          // from other changes.
          Target.Modify(args.Action, targetTarget, myTargetModificationCookie);
        };

      // Only changes that happen after subscribing are mirrored here. Whether items already in the
      // source are replayed depends on how Advise on the AddRemove signal behaves.
      Source.AddRemove.Advise(lifetime, onsourceChange);
    }
  }

  [DebuggerStepThrough]
  public static class CollectionBridge
  {
    public enum MappingInfo
    {
      SourceToTarget,
      BothWays
    }

    /// <summary>
    /// Bridges one collection into another one.
    /// 
    /// <para>
    /// Useful for scenarios when the value of type TSource contains all the required information 
    /// for construct an entity of type TTarget, for example when the former serves inside the 
    /// model logic while the latter can be a constant or view model.
    /// </para>
    /// 
    /// <para>
    /// This method binds one observable collection into another one, taking into account:
    /// <list type="bullet">
    /// <item>match removals in the first collection to removals in the second one</item>
    /// <item>acknowledge adding of items from the first to the second collection</item>
    /// <item>prevent from adding the same item more than once (from the first collection)</item>
    /// <item>track items removed by a third-party</item>
    /// </list>
    /// </para>
    /// <para>
    /// Note: avoid binding a collection to another collection that it covers. 
    /// Such association may lead to an InvalidOperationException in the target
    /// collection.
    /// </para>
    /// </summary>
    /// <param name="source">Source collection.</param>
    /// <param name="lifetime">Providers a lifetime for the bridge.</param>
    /// <param name="target">Target collection.</param>
    /// <param name="funcConverter">
    /// Value converter. Optional, if TSource is assignable to TTarget, and 
    /// no converter provided, CollectionBridge uses identity conversion for the value.
    /// </param>
    /// <param name="cookie">
    /// Target collection acknowledgement cookie.
    /// </param>
    /// <returns>An instance of <see cref="CollectionBridge{TSource,TTarget}"/> if succeeded.</returns>
    [NotNull]
    public static CollectionBridge<TSource, TTarget> BridgeInto<TSource, TTarget>(
      [NotNull] this ICollectionEvents<TSource> source,
      [NotNull] Lifetime lifetime,
      [NotNull] ICollectionEvents<TTarget> target,
      [NotNull] Func<TSource, TTarget> funcConverter = null,
      [CanBeNull] object cookie = null)
    {
      // Extension entry point; it always uses the SourceToTarget mode. Without a converter the
      // value is cast through object, so a TSource that is not a TTarget throws
      // InvalidCastException on the first add, not here.
      return new CollectionBridge<TSource, TTarget>(
        lifetime,
        MappingInfo.SourceToTarget,
        source,
        target,
        funcConverter ?? (arg => (TTarget) (object) arg),
        cookie);
    }
  }
}
