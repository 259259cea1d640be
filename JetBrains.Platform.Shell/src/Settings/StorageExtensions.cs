/*
 * Extension methods read, write, enumerate, copy and erase settings under a mount point by turning
 * a path relative to the mount into a full path in the mount's storage. The string-based methods
 * join the mount path and the relative path with a separator. Raw methods expect the caller's
 * component list to have an empty first slot, fill it with the mount's path component for one
 * storage call, and reset it afterwards. Slow methods leave the caller's list alone and read it
 * through a ListWithPrefix view instead. ListWithoutPrefix does the reverse, hiding the first
 * component so that enumerated keys reach the callback relative to the mount. The copy and
 * whole-mount erase helpers are built on the string-based getter, setter and key enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using static JetBrains.Application.Settings.Store.Implementation.StoreToStorageTranslation;
using JetBrains.Util;

namespace JetBrains.Application.Settings
{
  public static class ISettingsStorageMountPointEx
  {
    #region Getters

    // Use case: Getting values from branches that are not further composed. There are no exceptions for empty path components. Getting the branch basic key (i.e. the mounting path) does not involve constructing of another list of path components.
    [CanBeNull, Obsolete]
    public static object MountGetObsolete([NotNull] this ISettingsStorageMountPoint mount, [NotNull] string sPathInMount, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (sPathInMount == null) throw new ArgumentNullException("sPathInMount");

      // A path that already starts with the separator is appended as it is, so a mount at P gives
      // P + sPathInMount with no doubled separator; an empty path falls through to P plus a
      // trailing separator.
      if (sPathInMount.Length > 0 && sPathInMount[0] == PathComposition.KeyPathSeparator)
        return mount.Storage.GetObsolete(mount.PathInStorage.Value + sPathInMount, transaction);

      return mount.Storage.GetObsolete(mount.PathInStorage.Value + PathComposition.KeyPathSeparator + sPathInMount, transaction);
    }

    // Use case: The mount path is part of a longer path to the key (used from delegates).
    // Setting of the first path component avoids constructing of another list of path components but requires the unused first item in the path.
    [CanBeNull]
    public static object MountGetRaw([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponentsWithEmptySlot, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      // The list is changed in place below, so it must be mutable and its slot 0 must have null
      // Content; a null or empty list is reported as an assertion, and the method returns null
      // without touching storage.
      IList<KeyPathComponent> listInner = keyPathComponentsWithEmptySlot.Components;
      if (listInner == null || listInner.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return null;
      }
      if (listInner[0].Content != null)
      {
        logger.LogAssertion(new InvalidOperationException("The first path component must be reserved for the mounting path."));
        return null;
      }
      // The mount's component fills slot 0 so that storage sees the full path: a caller's [_, a,
      // b] is read as [M, a, b] for this one call.
      listInner[0] = mount.PathInStorage.KeyPathComponent;
      try
      {
        return mount.Storage.Get(keyPathComponentsWithEmptySlot, transaction);
      }
      finally
      {
        // The empty slot is restored even when Get throws, so the caller's list stays reusable;
        // otherwise the next Raw call would fail the Content check at slot 0 and return null.
        listInner[0] = default(KeyPathComponent);
      }
    }

    // Use case: The mount path is part of a path to a key (used from delegates).
    // Constructing of another list of path components is required.
    [CanBeNull]
    public static object MountGetSlow([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponentsExact, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      // Unlike the Raw variant, slot 0 here is a real component; the list is not modified but
      // wrapped, so [a, b] is read as [M, a, b] at the cost of one ListWithPrefix allocation per
      // call.
      IList<KeyPathComponent> keyPathComponents = keyPathComponentsExact.Components;
      if (keyPathComponents == null || keyPathComponents.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return null;
      }
      return mount.Storage.Get(new KeyPathComponents {Components = new ListWithPrefix<KeyPathComponent>(mount.PathInStorage.KeyPathComponent, keyPathComponents)}, transaction);
    }
    #endregion

    #region Setters

    /// <summary>
    /// Builds the storage path the same way as MountGetObsolete, and passes a null value through to
    /// SetObsolete unchanged.
    /// </summary>
    [Obsolete]
    public static void MountSetObsolete([NotNull] this ISettingsStorageMountPoint mount, [NotNull] string sPathInMount, [CanBeNull] object value, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (sPathInMount == null) throw new ArgumentNullException("sPathInMount");

      if (sPathInMount.Length > 0 && sPathInMount[0] == PathComposition.KeyPathSeparator)
      {
        mount.Storage.SetObsolete(mount.PathInStorage.Value + sPathInMount, value, transaction);
        return;
      }
      mount.Storage.SetObsolete(mount.PathInStorage.Value + PathComposition.KeyPathSeparator + sPathInMount, value, transaction);
    }

    /// <summary>
    /// Follows the same empty-slot protocol as MountGetRaw: invalid input is logged as an assertion
    /// and nothing is written, and slot 0 is restored after Set whether or not it throws.
    /// </summary>
    public static void MountSetRaw([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponentsWithEmptySlot, [CanBeNull] object value, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      IList<KeyPathComponent> keyPathComponents = keyPathComponentsWithEmptySlot.Components;
      if (keyPathComponents == null || keyPathComponents.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return;
      }
      if (keyPathComponents[0].Content != null)
      {
        logger.LogAssertion(new InvalidOperationException("The first path component must be reserved for the mounting path."));
        return;
      }
      keyPathComponents[0] = mount.PathInStorage.KeyPathComponent;
      try
      {
        mount.Storage.Set(keyPathComponentsWithEmptySlot, value, transaction);
      }
      finally
      {
        keyPathComponents[0] = default(KeyPathComponent);
      }
    }

    /// <summary>
    /// Erases the whole subtree at the mount-relative path using the empty-slot protocol; its body
    /// matches MountEraseSubtreeRaw below.
    /// </summary>
    public static void MountEraseRaw([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponentsWithEmptySlot, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      IList<KeyPathComponent> keyPathComponents = keyPathComponentsWithEmptySlot.Components;
      if (keyPathComponents == null || keyPathComponents.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return;
      }
      if (keyPathComponents[0].Content != null)
      {
        logger.LogAssertion(new InvalidOperationException("The first path component must be reserved for the mounting path."));
        return;
      }
      keyPathComponents[0] = mount.PathInStorage.KeyPathComponent;
      try
      {
        mount.Storage.EraseSubtree(keyPathComponentsWithEmptySlot, transaction);
      }
      finally
      {
        keyPathComponents[0] = default(KeyPathComponent);
      }
    }

    /// <summary>
    /// Writes through a ListWithPrefix view, so the caller's list is never changed; an empty path
    /// is rejected rather than treated as the mount root.
    /// </summary>
    public static void MountSetSlow([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponentsExact, [CanBeNull] object value, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      IList<KeyPathComponent> keyPathComponents = keyPathComponentsExact.Components;
      if (keyPathComponents == null || keyPathComponents.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return;
      }
      mount.Storage.Set(new KeyPathComponents {Components = new ListWithPrefix<KeyPathComponent>(mount.PathInStorage.KeyPathComponent, keyPathComponents)}, value, transaction);
    }

    #endregion

    #region Enumerators

    // Use case: Enumeration of "subdirectories" in the mount.
    [Obsolete, NotNull]
    public static IEnumerable<string> MountEnumKeysObsolete([NotNull] this ISettingsStorageMountPoint mount, [NotNull] string sPathInMount, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (sPathInMount == null) throw new ArgumentNullException("sPathInMount");

      // The mount prefix with its trailing separator is computed once and used both to build the
      // pattern and to strip results, so each returned key loses its leading P + separator and
      // takes the form MountGetObsolete and MountSetObsolete accept.
      string sMountPathInStorageWithSlash = mount.PathInStorage.Value + PathComposition.KeyPathSeparator;
      string sKeyPattern = sMountPathInStorageWithSlash + sPathInMount;

      // Select is lazy, so nothing is stripped until the caller iterates; Substring cuts a fixed
      // number of characters, which assumes every returned key starts with the mount prefix.
      return mount.Storage.EnumKeysObsolete(sKeyPattern, transaction).Select(key => key.Substring(sMountPathInStorageWithSlash.Length));
    }

    // Use case: Enumeration of "subdirectories" in the mount, usable from delegates.
    [NotNull]
    public static void MountEnumRaw([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponentsWithEmptySlot, int nTakeChildLevelOnly, Action<KeyPathComponents, object> FCallback, [CanBeNull] ISettingsStorageTransactionContext transaction, ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");

      IList<KeyPathComponent> keyPathComponents = keyPathComponentsWithEmptySlot.Components;
      if (keyPathComponents == null || keyPathComponents.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return;
      }
      if (keyPathComponents[0].Content != null)
      {
        logger.LogAssertion(new InvalidOperationException("The first path component must be reserved for the mounting path."));
        return;
      }
      // Same empty-slot protocol as MountGetRaw; FCallback runs from inside Storage.Enum, while
      // slot 0 still holds the mount component.
      keyPathComponents[0] = mount.PathInStorage.KeyPathComponent;
      try
      {
        mount.Storage.Enum(keyPathComponentsWithEmptySlot, nTakeChildLevelOnly, FCallback, transaction);
      }
      finally
      {
        keyPathComponents[0] = default(KeyPathComponent);
      }
    }

    // Use case: Enumeration of "subdirectories" in the mount, usable from delegates.
    // The returned key paths are passed to the callback without the mount path.
    [NotNull]
    public static void MountEnumSlow([NotNull] this ISettingsStorageMountPoint mount, [NotNull] KeyPathComponents keyPathComponents, int nTakeChildLevelOnly, Action<KeyPathComponents, object> FCallback, [CanBeNull] ISettingsStorageTransactionContext transaction, ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");

      IList<KeyPathComponent> keyPathComponentsLocal = keyPathComponents.Components;
      // One view object serves the whole enumeration: each callback points it at the new storage
      // key, so a KeyPathComponents kept from one callback shows a different key after the next.
      // The one-item placeholder body only satisfies SetBody's at-least-one-item rule until the
      // first key arrives.
      ListWithoutPrefix<KeyPathComponent> list = new ListWithoutPrefix<KeyPathComponent>(new List<KeyPathComponent> {default(KeyPathComponent)});
      // The caller's list is not checked here; a null list makes the ListWithPrefix constructor
      // throw ArgumentNullException, and an empty list addresses just [M], the mount itself.
      mount.Storage.Enum(new KeyPathComponents {Components = new ListWithPrefix<KeyPathComponent>(mount.PathInStorage.KeyPathComponent, keyPathComponentsLocal)}, nTakeChildLevelOnly, (keyWithMountPath, value) =>
      {
        // Hiding component 0 turns a storage key [M, a, b] into the mount-relative [a, b] without
        // copying.
        list.SetBody(keyWithMountPath.Components);
        FCallback(new KeyPathComponents {Components = list}, value);
      }, transaction);
    }

    /// <summary>
    /// Copies key by key through the string-based API, so each key is relative to its mount and
    /// lands at the same relative path under target; a null sRootKey becomes an empty pattern,
    /// meaning the mount path plus separator.
    /// </summary>
    public static void MountCopyTo([NotNull] this ISettingsStorageMountPoint @this, [NotNull] ISettingsStorageMountPoint target, [CanBeNull] ISettingsStorageTransactionContext transactionThis, [CanBeNull] ISettingsStorageTransactionContext transactionTarget,
      [NotNull] ILogger logger,
      string sRootKey = null)
    {
      if (@this == null) throw new ArgumentNullException("this");
      if (target == null) throw new ArgumentNullException("target");
      if (logger == null) throw new ArgumentNullException("logger");

      foreach (string key in @this.MountEnumKeysObsolete(sRootKey ?? "", transactionThis))
        try
        {
          object value = @this.MountGetObsolete(key, transactionThis);
          // Keys whose value reads back as null are not written to the target.
          if (value != null)
            target.MountSetObsolete(key, value, transactionTarget);
        }
        catch (Exception ex)
        {
          // Failures are handled per key inside the loop, so when LogOrThrowException only logs,
          // the remaining keys are still copied.
          logger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
    }

    /// <summary>
    /// Clears the mount by writing null to every key that the empty pattern enumerates, with one
    /// SetObsolete call per key; a failing key is handed to LogOrThrowException, as in MountCopyTo.
    /// </summary>
    [NotNull]
    public static void MountErase([NotNull] this ISettingsStorageMountPoint mount, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      foreach (string key in mount.MountEnumKeysObsolete("", transaction))
        try
        {
          mount.MountSetObsolete(key, null, transaction);
        }
        catch (Exception ex)
        {
          logger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
    }

    // Use case: Erase the contents of a mount branch.
    [NotNull]
    public static void MountEraseSubtreeSlow([NotNull] this ISettingsStorageMountPoint mount, KeyPathComponents keyPathComponentsExact, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      IList<KeyPathComponent> keyPathComponents = keyPathComponentsExact.Components;
      // A null or empty path means the mount root: the components become just [M], so the whole
      // mount subtree is erased, whereas the other Slow methods reject an empty path.
      if (keyPathComponents == null || keyPathComponents.Count == 0)
        keyPathComponents = EmptyArray.GetInstance<KeyPathComponent>();

      mount.Storage.EraseSubtree(new KeyPathComponents {Components = new ListWithPrefix<KeyPathComponent>(mount.PathInStorage.KeyPathComponent, keyPathComponents)}, transaction);
    }

    // Use case: Erase the contents of a mount branch.
    [NotNull]
    public static void MountEraseSubtreeRaw([NotNull] this ISettingsStorageMountPoint mount, KeyPathComponents keyPathComponentsWithEmptySlot, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (logger == null) throw new ArgumentNullException("logger");

      IList<KeyPathComponent> keyPathComponents = keyPathComponentsWithEmptySlot.Components;
      if (keyPathComponents == null || keyPathComponents.Count == 0)
      {
        logger.LogAssertion(new InvalidOperationException("The path components must be nonempty."));
        return;
      }
      if (keyPathComponents[0].Content != null)
      {
        logger.LogAssertion(new InvalidOperationException("The first path component must be reserved for the mounting path."));
        return;
      }
      keyPathComponents[0] = mount.PathInStorage.KeyPathComponent;
      try
      {
        mount.Storage.EraseSubtree(keyPathComponentsWithEmptySlot, transaction);
      }
      finally
      {
        keyPathComponents[0] = default(KeyPathComponent);
      }
    }
    #endregion
  }

  /// <summary>
  /// A list view that hides the first item of an underlying list without copying it: view index i
  /// maps to body index i + 1, so body [M, a, b] is seen as [a, b] with Count 2. The body is
  /// shared, and writes through the view change it.
  /// </summary>
  public class ListWithoutPrefix<T> : IList<T>
  {
    /// <summary>
    /// When set through SetBody this holds at least one item, and that first item is the hidden
    /// one.
    /// </summary>
    private IList<T> myBody;

    public ListWithoutPrefix([NotNull] IList<T> body)
    {
      SetBody(body);
    }

    #region IEnumerable
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
    #endregion

    #region IEnumerable<T>
    public IEnumerator<T> GetEnumerator()
    {
      // The enumerator is advanced once before it is returned so that the hidden item is skipped,
      // and the caller's first MoveNext lands on body[1]. If that first advance throws, the
      // enumerator is disposed before rethrowing, since no one else holds it yet.
      IEnumerator<T> enumerator = myBody.GetEnumerator();
      try
      {
        enumerator.MoveNext();
      }
      catch (Exception)
      {
        enumerator.Dispose();
        throw;
      }
      return enumerator;
    }
    #endregion

    #region ICollection<T>

    public void Add(T item)
    {
      myBody.Add(item);
    }

    /// <summary>
    /// Clearing the view keeps the hidden first item: body [M, a, b] becomes [M]. A body with one
    /// item already looks empty through the view.
    /// </summary>
    public void Clear()
    {
      if (myBody.Count > 1)
      {
        T first = myBody[0];
        myBody.Clear();
        myBody.Add(first);
      }
    }

    public bool Contains(T item)
    {
      // When the hidden item equals the searched one, a plain body search would match it at index
      // 0, so index 0 is skipped; otherwise the hidden item cannot match and the plain search is
      // enough.
      if (myBody.Count == 0) return false; // Can skip checking the 1st item: there is always the 1st item
      return !Equals(myBody[0], item) ? myBody.Contains(item) : myBody.Skip(1).Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      if (arrayIndex < 0 || arrayIndex + myBody.Count - 1 > array.Length)
        throw new ArgumentOutOfRangeException("arrayIndex", arrayIndex, "The index does not allow to write the full content into the target array.");
      // Copies the visible items, body[1] onward, to consecutive slots starting at arrayIndex.
      for (int index = myBody.Count, i = 1; i < index; i++)
        array[arrayIndex++] = myBody[i];
    }

    public bool Remove(T item)
    {
      if (myBody.Count == 0) return false;

      // If the hidden item differs, the first match in the body is a visible item and can be
      // removed directly; otherwise IndexOf finds the visible position past index 0, and RemoveAt
      // removes it so the hidden item stays.
      if (!Equals(myBody[0], item)) return myBody.Remove(item);

      int index = IndexOf(item);
      if (index < 0) return false;

      RemoveAt(index);
      return true;
    }

    public int Count
    {
      get
      {
        int count = myBody.Count;
        // Count is one less than the body's count: body [M, a, b] gives 2.
        return count <= 0 ? 0 : count - 1;
      }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }
    #endregion

    #region IList<T>

    public int IndexOf(T item)
    {
      int count = myBody.Count;
      if (count == 0) return -1; // Can skip checking the 1st item: there is always the 1st item

      // With body [M, a, b], IndexOf(b) finds body index 2 and returns 1. If the item equals the
      // hidden M, the scan starts at body index 1 so that M itself is never reported as a visible
      // position.
      if (!Equals(myBody[0], item))
      {
        int bodyIndex = myBody.IndexOf(item);
        return bodyIndex < 0 ? -1 : bodyIndex - 1;
      }

      for (int index = 1; index < count; index++)
        if (Equals(myBody[index], item)) return index - 1;
      return -1;
    }

    public void Insert(int index, T item)
    {
      if (myBody.Count == 0)
      {
        myBody.Add(item);
        myBody.Add(item);
      }
      // View position i is body position i + 1: Insert(0, x) on body [M, a] gives [M, x, a].
      myBody.Insert(index + 1, item);
    }

    public void RemoveAt(int index)
    {
      myBody.RemoveAt(index + 1);
    }

    /// <summary>
    /// Each access shifts the index by one to step past the hidden item, so view[0] is body[1].
    /// </summary>
    public T this[int index]
    {
      get { return myBody[index + 1]; }
      set { myBody[index + 1] = value; }
    }
    #endregion

    /// <summary>
    /// Replaces the body without copying it; MountEnumSlow calls this once per reported key so that
    /// one view can be reused. An empty body is rejected because there must be an item to hide.
    /// </summary>
    public void SetBody([NotNull] IList<T> body)
    {
      if (body == null) throw new ArgumentNullException("body");
      if (body.Count < 1) throw new ArgumentOutOfRangeException("body", body.Count, "The list must have at least one item.");

      myBody = body;
    }
  }

  /// <summary>
  /// A list view that puts one extra item, stored separately, in front of an underlying list: index
  /// 0 is the prefix and index i &gt; 0 maps to body index i - 1. With prefix M and body [a, b],
  /// Count is 3, this[2] is b and IndexOf(b) is 2. The body is not copied, so changes made through
  /// the view reach the caller's list.
  /// </summary>
  public class ListWithPrefix<TItem> : IList<TItem>
  {
    /// <summary>
    /// Not readonly, so the indexer can replace the prefix; the prefix can be replaced but never
    /// removed, so Count is always at least 1.
    /// </summary>
    private TItem myPrefix;
    private readonly IList<TItem> myBody;

    //prefix can be null so its type must be expliciteli given
    public ListWithPrefix(TItem prefix, [NotNull] IList<TItem> body)
    {
      if (body == null) throw new ArgumentNullException("body");
      myPrefix = prefix;
      myBody = body;
    }

    #region IEnumerable
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
    #endregion

    #region IEnumerable<T>
    /// <summary>
    /// Yields the prefix first, then the body's items lazily.
    /// </summary>
    public IEnumerator<TItem> GetEnumerator()
    {
      yield return myPrefix;
      foreach (TItem item in myBody)
        yield return item;
    }
    #endregion

    #region ICollection<TItem>

    public void Add(TItem item)
    {
      myBody.Add(item);
    }

    public void Clear()
    {
      // Do not clear! The item at index 0 must always be there!
      throw new NotSupportedException("The first item cannot be removed from this list.");
    }

    public bool Contains(TItem item)
    {
      return Equals(myPrefix, item) || myBody.Contains(item);
    }

    /// <summary>
    /// Writes the prefix at arrayIndex and has the body copy itself from arrayIndex + 1, so the
    /// array needs room for Count items from arrayIndex.
    /// </summary>
    public void CopyTo(TItem[] array, int arrayIndex)
    {
      if (arrayIndex >= array.Length)
        throw new ArgumentOutOfRangeException("arrayIndex", arrayIndex, "The array index does not fall within the array.");

      array[arrayIndex] = myPrefix;
      myBody.CopyTo(array, arrayIndex + 1);
    }

    public bool Remove(TItem item)
    {
      // This throws whenever the item equals the prefix, even if the body also holds an equal
      // item.
      if (Equals(myPrefix, item)) // Do not remove! The item at index 0 must always be there!
        throw new NotSupportedException("The first item cannot be removed from this list.");

      return myBody.Remove(item);
    }

    public int Count
    {
      get { return myBody.Count + 1; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }
    #endregion

    #region IList<TItem>
    public int IndexOf(TItem item)
    {
      if (Equals(myPrefix, item)) return 0;

      int bodyIndex = myBody.IndexOf(item);
      return bodyIndex < 0 ? -1 : bodyIndex + 1;
    }

    public void Insert(int index, TItem item)
    {
      if (index == 0) // Do not Insert! The item at index 0 must always be there!
        throw new NotSupportedException("The first item cannot be changed in this list.");

      // Index i > 0 becomes body index i - 1, so inserting at Count appends to the body.
      myBody.Insert(index - 1, item);
    }

    public void RemoveAt(int index)
    {
      if (index == 0) // Do not remove! The item at index 0 must always be there!
        throw new NotSupportedException("The first item cannot be removed from this list.");

      myBody.RemoveAt(index - 1);
    }

    public TItem this[int index]
    {
      get { return index == 0 ? myPrefix : myBody[index - 1]; }
      set
      {
        // Setting index 0 replaces the prefix in the view only; the caller's body is untouched.
        if (index == 0)
          myPrefix = value;
        else
          myBody[index - 1] = value;
      }
    }
    #endregion
  }
}
