/*
 * A set of objects stored as Hashtable keys. Membership uses each object's Equals and GetHashCode,
 * and iteration order is unspecified. Adding an element that is already present has no effect.
 * Adding null throws, because Hashtable rejects null keys.
 */
using System;
using System.Collections;

namespace JetBrains.Container.Utils
{
    public class Hashset
    {
        private readonly Hashtable myValues = new Hashtable();

        public bool Contains(object o)
        {
            return myValues.ContainsKey(o);
        }

        public void Add(object o)
        {
            myValues[o] = this;
        }

        public void AddRange(IEnumerable os)
        {
            foreach (object o in os)
                Add(o);
        }

        public void Remove(object o)
        {
            myValues.Remove(o);
        }

        public ICollection Values
        {
            // This is the live key collection, so changing the set while iterating over it throws.
            get { return myValues.Keys; }
        }

        public object[] ToArray(Type t)
        {
            return (object[]) new ArrayList(myValues.Keys).ToArray(t);
        }
    }
}
