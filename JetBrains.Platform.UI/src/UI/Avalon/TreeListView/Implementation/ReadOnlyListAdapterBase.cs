/*
 * Builds every reading member of a read-only list on top of the two a derived class supplies,
 * Count and the indexer's getter. Search, enumeration and copying each loop from 0 to Count and
 * read through the indexer, so their cost depends on that getter. The non-generic IList members
 * cast and forward to the generic ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
    /// <summary>
    /// Base for a list that is only read: a derived class gives <see cref="Count"/> and the indexer (and may give a
    /// faster <see cref="IndexOf"/>); enumeration, search and copying go through them, and changes throw
    /// <see cref="NotSupportedException"/> (the indexer's setter is the derived class's). Implements the non-generic <see cref="IList"/> too, so item controls
    /// can read items by index.
    /// </summary>
    public abstract class ReadOnlyListAdapterBase<T> : IList<T>, IList
    {
        public abstract int Count { get; }

        public abstract T this[int index] { get; set; }

        public virtual int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            // Count is read once before the loop. With items [a, b, a], IndexOf(a) returns 0, the
            // first match by default equality.
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                if (comparer.Equals(this[i], item))
                    return i;
            }
            return -1;
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            if (array == null) throw new ArgumentNullException("array");
            // Nothing checks the space in the array, so an array that is too short throws
            // IndexOutOfRangeException partway, after the earlier items are already written.
            int count = Count;
            for (int i = 0; i < count; i++)
                array[arrayIndex + i] = this[i];
        }

        public IEnumerator<T> GetEnumerator()
        {
            // As an iterator, the body first runs on the first MoveNext, so Count is read then and
            // not when GetEnumerator is called.
            int count = Count;
            for (int i = 0; i < count; i++)
                yield return this[i];
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        void IList<T>.Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        void IList<T>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        void ICollection<T>.Add(T item)
        {
            throw new NotSupportedException();
        }

        void ICollection<T>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            // The cast throws for a value that is not a T.
            set { this[index] = (T)value; }
        }

        bool IList.IsFixedSize
        {
            // A fixed size agrees with Add, Insert and Remove all throwing.
            get { return true; }
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        bool IList.Contains(object value)
        {
            // A null value never passes the is test, so IList.Contains(null) is false even when
            // the list holds a null item.
            return value is T && Contains((T)value);
        }

        int IList.IndexOf(object value)
        {
            return value is T ? IndexOf((T)value) : -1;
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null) throw new ArgumentNullException("array");
            int count = Count;
            for (int i = 0; i < count; i++)
                array.SetValue(this[i], index + i);
        }

        object ICollection.SyncRoot
        {
            // The list is its own lock object; since IsSynchronized is false, callers that share
            // it must lock on it themselves.
            get { return this; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }
    }
}
