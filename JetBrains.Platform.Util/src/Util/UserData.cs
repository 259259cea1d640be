/*
 * Stores data for an object as a singly linked list of key/value buckets. UserDataHolder locks on
 * itself for put, get and enumerate, and putting a null value removes that key's entry.
 * LocalUserDataHolder is a struct wrapper that creates a holder only on the first non-null put and
 * drops it again once the last entry is removed.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util {
  [Serializable]
  public class UserDataHolder : IUserDataHolder, ICloneable {
    /// <summary>
    /// Head of the bucket list. The newest key sits at the head, and the field is null when no data
    /// is stored.
    /// </summary>
    private Bucket myHead;

    /// <summary>
    /// The clone keeps the other fields as the memberwise copy set them, but it starts with no user
    /// data.
    /// </summary>
    public virtual object Clone() {
      UserDataHolder clone = (UserDataHolder) MemberwiseClone();
      clone.myHead = null;
      return clone;
    }

    protected void ClearData() {
      myHead = null;
    }

    public IEnumerable<KeyValuePair<object, object>> EnumerateData() {
      // The entries are copied under the lock, so callers get a snapshot that later puts do not
      // change.
      var tmp = new LocalList<KeyValuePair<object, object>>();
      lock (this) {
        for (Bucket cur = myHead; cur != null; cur = cur.Next) {
          tmp.Add(new KeyValuePair<object, object>(cur.Key, cur.Value));
        }
      }
      return tmp.ResultingList();
    }

    /// <summary>
    /// Keys are compared by reference, because the bucket key is typed object. A null value unlinks
    /// the matching bucket, if there is one. A non-null value overwrites an existing bucket in
    /// place or is prepended as a new one.
    /// </summary>
    public void PutData<T>(Key<T> key, T val) where T : class {
      lock (this) {
        if (val == null) {
          Bucket prev = null;
          for (Bucket cur = myHead; cur != null; cur = cur.Next) {
            if (cur.Key == key) {
              if (prev == null) {
                myHead = cur.Next;
              } else {
                prev.Next = cur.Next;
              }
              break;
            }
            prev = cur;
          }
        } else {
          for (Bucket cur = myHead; cur != null; cur = cur.Next) {
            if (cur.Key == key) {
              cur.Value = val;
              return;
            }
          }
          myHead = new Bucket {Key = key, Value = val, Next = myHead};
        }
      }
    }

    public T GetData<T>(Key<T> key) where T : class {
      // This unlocked check lets an empty holder skip taking the lock.
      if (myHead == null) {
        return null;
      }
      lock (this) {
        for (Bucket cur = myHead; cur != null; cur = cur.Next) {
          if (cur.Key == key) {
            return (T) cur.Value;
          }
        }
        return null;
      }
    }

    public bool IsEmpty() {
      return myHead == null;
    }

    /// <summary>
    /// This runs without locking and replaces any data already in the target. Prepending during a
    /// forward walk reverses the order, so a source A→B ends up as B→A. Both holders share the same
    /// value objects.
    /// </summary>
    public static void CopyUserData([NotNull] UserDataHolder from, [NotNull] UserDataHolder to) {
      to.myHead = null;
      for (Bucket cur = from.myHead; cur != null; cur = cur.Next) {
        to.myHead = new Bucket {Key = cur.Key, Value = cur.Value, Next = to.myHead};
      }
    }

    private class Bucket {
      public object Key;
      public object Value;
      public Bucket Next;
    }
  }

  /// <summary>
  /// Being a struct, a copy made before the first put keeps a null holder and does not see data
  /// added later. Copies made afterwards share one holder.
  /// </summary>
  public struct LocalUserDataHolder : IUserDataHolder {
    private UserDataHolder myData;

    public void PutData<T>(Key<T> key, T val) where T: class {
      if (val == null) {
        if (myData != null) {
          myData.PutData(key, val);
          // Releases the holder once the last key is removed, so an empty wrapper again costs no
          // allocation.
          if (myData.IsEmpty()) {
            myData = null;
          }
        }
      } else {
        if (myData == null) {
          myData = new UserDataHolder();
        }
        myData.PutData(key, val);
      }
    }

    public T GetData<T>(Key<T> key) where T: class {
      if (myData == null) {
        return null;
      }
      return myData.GetData(key);
    }

    public IEnumerable<KeyValuePair<object, object>> EnumerateData() {
      if (myData == null) {
        return EmptyList<KeyValuePair<object, object>>.InstanceList;
      }
      return myData.EnumerateData();
    }

  }
}
