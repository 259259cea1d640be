/*
 * Holds a set of distinct reference items in one object field whose runtime shape follows the
 * size. The field is null when empty, the item itself for one, a T[] for two to four, and a
 * JetHashSet beyond that. Add and Remove move between these shapes, and Count, Contains, ToArray
 * and the enumerator dispatch on the current shape. Because this is a struct, copies share the
 * hash set once that shape is reached, while array and single-item changes replace the field.
 * Clone gives an independent copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
    public struct HybridDistinctCollection<T>: IEnumerable<T>
      where T : class
    {
        public static readonly HybridDistinctCollection<T> Empty = new HybridDistinctCollection<T>();

        /// <summary>
        /// The largest array kept. Adding a fifth distinct item to a four-item array gives
        /// newLength 5, which is above 4, so the items move into a hash set.
        /// </summary>
        private const int LinearTheshold = 4;

        /// <summary>
        /// Null is the only marker of emptiness, and IsEmpty relies on it.
        /// </summary>
        private object myData;

        public HybridDistinctCollection([NotNull] T data)
            : this()
        {
            myData = data;
        }

        public void Add(T item)
        {
            if (myData == null)
            {
                myData = item;
                return;
            }

            if (myData is T)
            {
                if (item.Equals(myData))
                {
                    return;
                }

                // A second distinct item turns the single stored item into a two-element array.
                myData = new[] { (T) myData, item };
                return;
            }

            var arrayData = myData as T[];
            if (arrayData != null)
            {
                // Duplicate checks on the array use the default equality comparer through
                // Enumerable.Contains.
                if (arrayData.Contains(item))
                {
                    return;
                }

                var newLength = arrayData.Length + 1;

                if (newLength <= LinearTheshold)
                {
                    var newData = new T[newLength];
                    Array.Copy(arrayData, newData, arrayData.Length);
                    newData[arrayData.Length] = item;
                    myData = newData;
                    return;
                }

                // The set is created with capacity for the old items plus the new one.
                var set = new JetHashSet<T>(newLength);
                set.UnionWith(arrayData);
                set.Add(item);
                myData = set;
                return;
            }

            ((JetHashSet<T>) myData).Add(item);
        }

        public int Count
        {
            get
            {
                if (myData == null)
                {
                    return 0;
                }

                if (myData is T)
                {
                    return 1;
                }

                var array = myData as T[];
                if (array != null)
                {
                    return array.Length;
                }

                return ((JetHashSet<T>) myData).Count;
            }
        }

        [Pure]
        public HybridDistinctCollection<T> Clone()
        {
            if (myData == null)
            {
                return default(HybridDistinctCollection<T>);
            }

            var asT = myData as T;
            if (asT != null)
            {
                // The single item itself is shared, since only the container is copied.
                return new HybridDistinctCollection<T> { myData = myData };
            }

            var array = myData as T[];
            if (array != null)
            {
                // Array.Clone makes a shallow copy, so later array replacements in either struct
                // don't affect the other.
                return new HybridDistinctCollection<T> { myData = array.Clone() };
            }

            var set = (JetHashSet<T>) myData;
            // The set is copied because struct copies would otherwise keep mutating the same
            // instance.
            return new HybridDistinctCollection<T> { myData = new JetHashSet<T>(set) };
        }

        [Pure]
        public bool Contains(T item)
        {
            if (myData == null)
            {
                return false;
            }

            if (myData is T)
            {
                return myData.Equals(item);
            }

            if (myData is T[])
            {
                return ((T[]) myData).Contains(item);
            }

            return ((JetHashSet<T>) myData).Contains(item);
        }

        [Pure]
        public T[] ToArray()
        {
            if (myData == null)
            {
                // An empty collection returns EmptyArray's shared instance, while every other
                // shape returns a new array.
                return EmptyArray<T>.Instance;
            }

            if (myData is T)
            {
                return new[] { (T) myData };
            }

            if (myData is T[])
            {
                return (T[]) ((T[]) myData).Clone();
            }

            return ((JetHashSet<T>) myData).ToArray();
        }

        public bool IsEmpty
        {
            get
            {
                return myData == null;
            }
        }

        /// <summary>
        /// Shapes shrink as items go: a two-item array collapses to the remaining item, and a set
        /// collapses only when one item is left. A set does not go back to being an array.
        /// </summary>
        public bool Remove(T item)
        {
            if (myData == null)
            {
                return false;
            }

            if (myData is T)
            {
                if (myData.Equals(item))
                {
                    myData = null;
                    return true;
                }

                return false;
            }

            var arrayData = myData as T[];
            if (arrayData != null)
            {
                var index = Array.IndexOf(arrayData, item);
                if (index < 0)
                {
                    return false;
                }

                if (arrayData.Length == 2)
                {
                    // If index 0 is removed, the element at 1 stays, and the reverse.
                    myData = arrayData[index == 0 ? 1 : 0];
                }
                else
                {
                    var newData = new T[arrayData.Length - 1];
                    // Copies every element except the one at index, keeping their order.
                    for (int old = 0, @new = 0; old < arrayData.Length; old++)
                    {
                        if (old != index)
                        {
                            newData[@new++] = arrayData[old];
                        }
                    }

                    myData = newData;
                }

                return true;
            }

            var jetSet = (JetHashSet<T>) myData;
            var result = jetSet.Remove(item);
            // Example: a set of five, after four removals, is left with one item and turns back
            // into that bare item.
            if (jetSet.Count == 1)
            {
                myData = jetSet.First();
            }

            return result;
        }

        [Pure]
        public Enumerator GetEnumerator()
        {
            return new Enumerator(myData);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Captures the stored object when it is created, so a later Add or Remove that replaces
        /// the field isn't seen. For the set shape, the set's enumerator is taken up front.
        /// </summary>
        public struct Enumerator: IEnumerator<T>
        {
            private readonly object myData;
            private int myIndex;
            private JetHashSet<T>.ElementEnumerator myHashSetEnumerator;
            private T myCurrent;

            internal Enumerator(object data)
                : this()
            {
                myData = data;
                if (myData is JetHashSet<T>)
                {
                    myHashSetEnumerator = ((JetHashSet<T>) myData).GetEnumerator();
                }
            }

            public bool MoveNext()
            {
                if (myData == null)
                {
                    return false;
                }

                if (myData is T)
                {
                    // myIndex is 0 before the only item is returned and 1 afterwards.
                    if (myIndex == 0)
                    {
                        myCurrent = (T) myData;
                        myIndex = 1;
                        return true;
                    }

                    myIndex = 1;
                    return false;
                }

                if (myData is T[])
                {
                    var arrayData = (T[]) myData;
                    if (myIndex < arrayData.Length)
                    {
                        myCurrent = arrayData[myIndex];
                        myIndex++;
                        return true;
                    }

                    // After the end, Current is reset to default, and myIndex is moved past the
                    // length so later calls keep returning false.
                    myIndex = arrayData.Length + 1;
                    myCurrent = default(T);
                    return false;
                }

                if (myData is JetHashSet<T>)
                {
                    var result = myHashSetEnumerator.MoveNext();
                    myCurrent = result ? myHashSetEnumerator.Current : default(T);
                    return result;
                }

                // Reached only if the stored object is none of the shapes this collection creates.
                throw new InvalidOperationException();
            }

            public T Current
            {
                get
                {
                    return myCurrent;
                }
            }

            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public void Reset()
            {
                // Clears the position used by the single-item and array shapes.
                myIndex = 0;
                myCurrent = default(T);
            }
        }
    }
}
