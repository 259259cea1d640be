/*
 * Maps each key to an ArrayList of values, and a key may hold the same value more than once. Get
 * returns the stored list itself, so changing that list changes the map.
 */
using System.Collections;

namespace JetBrains.Container.Utils
{
    internal class OneToManyMap
    {
        /// <summary>
        /// Shared list returned for missing keys. Anything added to it would appear as the values
        /// of every absent key.
        /// </summary>
        private static readonly ArrayList EMPTY = new ArrayList(0);
        private readonly Hashtable myMap = new Hashtable();
        public void Put(object key, object value)
        {
            // get list or create if not exist
            ArrayList list = GetList(key);
            list.Add(value);
        }

        public ArrayList Get(object key)
        {
            var list = (ArrayList)myMap[key];
            return list == null ? EMPTY : list;
        }

        /// <summary>
        /// Keys and Values build fresh copies, so the map may change while they are being iterated.
        /// </summary>
        public ArrayList Keys
        {
            get { return new ArrayList(myMap.Keys); }
        }

        /// <summary>
        /// Flattens all the lists and keeps duplicates. For example, {A:[x,y], B:[x]} yields x, y,
        /// x in table order.
        /// </summary>
        public ArrayList Values
        {
            get
            {
                ArrayList result = new ArrayList();
                foreach (ArrayList list in myMap.Values)
                {
                    result.AddRange(list);
                }
                return result;
            }
        }

        private ArrayList GetList(object key)
        {
            var list = (ArrayList)myMap[key];
            if (list == null)
            {
                list = new ArrayList(1);
                myMap.Add(key, list);
            }

            return list;
        }

        /// <summary>
        /// True once Put has run for the key, because lists are only removed by Clear.
        /// </summary>
        public bool Contains(object key)
        {
            return myMap.ContainsKey(key);
        }

        public void Clear()
        {
            myMap.Clear();
        }
    }
}
