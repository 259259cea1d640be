/*
 * Keeps a one-to-one pairing between left and right values in two CompactMaps, one keyed by each
 * side, and updates both together so a lookup works from either end. Every change goes through
 * SetMapping, a single removal or Clear, and each of these writes to both maps. This keeps each
 * key unique on its own side and each pair present in both maps or in neither. Count and
 * enumeration read only the left-keyed map.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using JetBrains.Util.DataStructures;

namespace JetBrains.Util {
  // Provides bidirectional mapping between left -> right and right -> left. Duplicate keys are prohibited.
  public class BidirectionalMap<TLeft,TRight> : IEnumerable<KeyValuePair<TLeft,TRight>> {
    /// <summary>
    /// Pairs keyed by left value; Count and both enumerators read only this map, which is valid
    /// because it always holds as many entries as the right-keyed one.
    /// </summary>
    private readonly CompactMap<TLeft, TRight> myLeftToRightMap;
    /// <summary>
    /// Mirror of the left-keyed map, so a right-to-left lookup is a single key lookup rather than a
    /// scan.
    /// </summary>
    private readonly CompactMap<TRight, TLeft> myRightToLeftMap;

    public BidirectionalMap(int capacity) {
      myLeftToRightMap = new CompactMap<TLeft, TRight>(capacity);
      myRightToLeftMap = new CompactMap<TRight, TLeft>(capacity);
    }

    /// <summary>
    /// Each of the two maps starts with room for 4 entries.
    /// </summary>
    public BidirectionalMap() : this(4) {
    }

    /// <summary>
    /// The comparers decide which keys count as duplicates on each side, and so when SetMapping
    /// throws or replaces an entry.
    /// </summary>
    public BidirectionalMap(int capacity, IEqualityComparer<TLeft> leftComparer, IEqualityComparer<TRight> rightComparer) {
      myLeftToRightMap = new CompactMap<TLeft, TRight>(capacity, leftComparer);
      myRightToLeftMap = new CompactMap<TRight, TLeft>(capacity, rightComparer);
    }

    public BidirectionalMap(IEqualityComparer<TLeft> leftComparer, IEqualityComparer<TRight> rightComparer) : this(4, leftComparer, rightComparer) {
    }

    public int Count {
      get { return myLeftToRightMap.Count; }
    }

    // dirty return type to support various .NET versions
    public ICollection<TLeft> LeftKeys {
      get { return myLeftToRightMap.Keys; }
    }

    public IDictionary<TLeft, TRight> LeftToRight {
      get { return CollectionUtil.AsReadOnly<TLeft, TRight>(myLeftToRightMap); }
    }

    // dirty return type to support various .NET versions
    public ICollection<TRight> RightKeys {
      get { return myRightToLeftMap.Keys; }
    }

    public IDictionary<TRight, TLeft> RightToLeft {
      get { return CollectionUtil.AsReadOnly<TRight, TLeft>(myRightToLeftMap); }
    }

    /// <summary>
    /// Strict form of SetMapping: it throws ArgumentException if either key already exists, even
    /// for the same pair, so Add(1, "a") twice fails on the second call.
    /// </summary>
    public void Add(TLeft left, TRight right) {
      SetMapping(left, right, false);
    }

    public void Clear() {
      myLeftToRightMap.Clear();
      myRightToLeftMap.Clear();
    }

    public bool ContainsLeft(TLeft left) {
      return myLeftToRightMap.ContainsKey(left);
    }

    public bool ContainsRight(TRight right) {
      return myRightToLeftMap.ContainsKey(right);
    }

    public TLeft GetLeftByRight(TRight right) {
      return myRightToLeftMap[right];
    }

    public TRight GetRightByLeft(TLeft left) {
      return myLeftToRightMap[left];
    }

    /// <summary>
    /// The partner is looked up first so both halves of the pair can be removed; a left value that
    /// is not present is a no-op.
    /// </summary>
    public void RemoveLeft(TLeft left) {
      TRight right;
      if (!myLeftToRightMap.TryGetValue(left, out right)) return;
      myLeftToRightMap.Remove(left);
      myRightToLeftMap.Remove(right);
    }

    /// <summary>
    /// Removes each key from its own map without checking that the two are paired; SetMapping only
    /// calls it with a pair it has just read from one of the maps.
    /// </summary>
    public void RemoveMapping(TLeft left, TRight right) {
      myLeftToRightMap.Remove(left);
      myRightToLeftMap.Remove(right);
    }

    public void RemoveRight(TRight right) {
      TLeft left;
      if (!myRightToLeftMap.TryGetValue(right, out left)) return;
      myLeftToRightMap.Remove(left);
      myRightToLeftMap.Remove(right);
    }

    /// <summary>
    /// With bIgnoreConflicts set, a conflicting pair on either side is dropped before the new one
    /// is stored. Example: from (1,"a") and (2,"b"), SetMapping(1,"b",true) removes (1,"a"), then
    /// (2,"b"), then stores (1,"b"), so Count goes from 2 to 1.
    /// </summary>
    public void SetMapping(TLeft left, TRight right, bool bIgnoreConflicts = false) {
      TRight oldRight;
      if (myLeftToRightMap.TryGetValue(left, out oldRight)) {
        if (!bIgnoreConflicts)
          throw CreateDuplicateLeftKeysException(left, right, oldRight);
        // If the pair already exists unchanged, nothing is removed and the assignments below just
        // rewrite it.
        if (!Equals(right, oldRight))
          RemoveMapping(left, oldRight);
      }
      TLeft oldLeft;
      // This check runs after any left-side removal, so it sees the maps without the old left
      // pair.
      if (myRightToLeftMap.TryGetValue(right, out oldLeft)) {
        if (!bIgnoreConflicts)
          throw CreateDuplicateRightKeysException(left, right, oldLeft);
        if (!Equals(left, oldLeft))
          RemoveMapping(oldLeft, right);
      }

      // Both directions are written last, after all conflicts are cleared, so each key is paired
      // exactly once.
      myLeftToRightMap[left] = right;
      myRightToLeftMap[right] = left;
    }

    private static ArgumentException CreateDuplicateRightKeysException(TLeft left, TRight right, TLeft oldLeft) {
      return new ArgumentException(
        "Duplicate right keys. There is already an entry with such a key on the right.");
    }

    private static ArgumentException CreateDuplicateLeftKeysException(TLeft left, TRight right, TRight oldRight) {
      return new ArgumentException(
        "Duplicate left keys. There is already an entry with such a key on the left.");
    }

    public bool TryGetLeftByRight(TRight right, out TLeft left) {
      return myRightToLeftMap.TryGetValue(right, out left);
    }

    public bool TryGetRightByLeft(TLeft left, out TRight right) {
      return myLeftToRightMap.TryGetValue(left, out right);
    }

    // IEnumerable<KeyValuePair<TLeft, TRight>> impl
    public IEnumerator GetEnumerator() {
      // Because this non-generic method is public, a foreach over a BidirectionalMap variable
      // binds to it and yields items typed as object.
      return myLeftToRightMap.GetEnumerator();
    }

    IEnumerator<KeyValuePair<TLeft, TRight>> IEnumerable<KeyValuePair<TLeft, TRight>>.GetEnumerator() {
      // Used when the map is seen as IEnumerable of pairs, for example by LINQ; pairs come in the
      // left map's order.
      return myLeftToRightMap.GetEnumerator();
    }
  }
}
