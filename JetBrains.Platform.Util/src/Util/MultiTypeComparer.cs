/*
 * Orders arbitrary objects by mapping each one's runtime type to an entry in a list of registered
 * types. Objects that map to the same entry are compared by the comparer registered for that type.
 * Otherwise they are ordered by the positions of their entries in the list. Comparers are added
 * through the Compare<T> overloads, and the order comes from the constructor or from edits to
 * TypeLinearOrder. Each runtime type is resolved once and then cached, so later edits to the list
 * do not affect types already seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util
{
    public class MultiTypeComparer : IComparer<object>
    {
        /// <summary>
        /// Position in this list decides the order between objects whose resolved types differ. A
        /// runtime type that matches no entry resolves to itself, gets index -1 and so sorts before
        /// every listed type.
        /// </summary>
        private readonly IList<Type> myTypeLinearOrder;
        private readonly TypeHierarchyMap<IComparer> myComparers = new TypeHierarchyMapCached<IComparer>();
        /// <summary>
        /// Maps each runtime type already seen to the type chosen for it by GetRegisteredType.
        /// Entries are never evicted or refreshed.
        /// </summary>
        private readonly Dictionary<Type, Type> myTypeCache = new Dictionary<Type, Type>();

        public MultiTypeComparer()
        {
            myTypeLinearOrder = new List<Type>();
        }

        public MultiTypeComparer(IEnumerable<Type> typeLinearOrder)
        {
            myTypeLinearOrder = new List<Type>(typeLinearOrder);
        }

        public IList<Type> TypeLinearOrder
        {
            get
            {
                return myTypeLinearOrder;
            }
        }

        public int Compare(object x, object y)
        {
            // This also covers both arguments being null, before Unwrap is called.
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            // A non-null wrapper can unwrap to null, and it is then ordered by the null rules
            // below.
            object unwrappedX = Unwrap(x);
            object unwrappedY = Unwrap(y);
            if (ReferenceEquals(unwrappedX, unwrappedY))
            {
                return 0;
            }

            if (unwrappedX == null && unwrappedY == null)
            {
                return 0;
            }

            // Null sorts before any non-null object.
            if (unwrappedX == null)
            {
                return -1;
            }

            if (unwrappedY == null)
            {
                return 1;
            }

            var typeOfX = unwrappedX.GetType();
            var typeOfY = unwrappedY.GetType();

            var candidateForX = GetRegisteredType(typeOfX);
            var candidateForY = GetRegisteredType(typeOfY);

            if (candidateForX == null)
            {
                Logger.LogError("Type {0} is not registered for comparison", typeOfX);
                return 0;
            }

            if (candidateForY == null)
            {
                Logger.LogError("Type {0} is not registered for comparison", typeOfY);
                return 0;
            }

            if (candidateForX == candidateForY)
            {
                // candidates are same => registered to same comparer
                var comparer = myComparers[candidateForX];
                if (comparer == null)
                {
                    Logger.Fail("Comparer not registered for type '{0}'", candidateForX);
                    return 0;
                }

                return comparer.Compare(unwrappedX, unwrappedY);
            }

            // Example: with order [A, B], an A against a B gives Compare(0, 1) < 0. An A against
            // an unlisted C gives Compare(0, -1) > 0, so C comes first.
            return Comparer<int>.Default.Compare(myTypeLinearOrder.IndexOf(candidateForX), myTypeLinearOrder.IndexOf(candidateForY));
        }

        /// <summary>
        /// Walks every listed type assignable from the runtime type and keeps the most derived one.
        /// Example: with order [object, IFoo, Bar] and a Bar that implements IFoo, the result goes
        /// from object to IFoo to Bar. Two unrelated matches, such as two interfaces, go to
        /// DisambiguateTypeConflict.
        /// </summary>
        private Type GetRegisteredType(Type type)
        {
            Type result;

            if (myTypeCache.TryGetValue(type, out result))
            {
                return result;
            }

            foreach (Type candidate in myTypeLinearOrder)
            {
                if (!candidate.IsAssignableFrom(type))
                {
                    continue;
                }

                // The candidate replaces the result when it is the first match or is derived from
                // the current result.
                if (result == null || result.IsAssignableFrom(candidate))
                {
                    result = candidate;
                    continue;
                }

                // A candidate that is a base of the current result is less specific, so the result
                // is kept.
                if (candidate.IsAssignableFrom(result))
                {
                    continue;
                }

                var disambiguated = DisambiguateTypeConflict(candidate, result);

                if (disambiguated == null)
                {
                    // incomparable types
                    Logger.Fail("Ambigious map for type {0}: cannot disambiguate '{1}' and '{2}'", type, result, candidate);
                    // With no winner, the later listed candidate is kept.
                    disambiguated = candidate;
                }

                result = disambiguated;
            }

            result = result ?? type; // assume default

            myTypeCache.Add(type, result);
            return result;
        }

        /// <summary>
        /// Receives the later listed candidate first and the current result second. Returning null
        /// sends the conflict to the fallback above.
        /// </summary>
        protected virtual Type DisambiguateTypeConflict(Type t1, Type t2)
        {
            return null;
        }

        /// <summary>
        /// Returns winner only when the two candidates are exactly winner and loser, in either
        /// order. Any other pair gives null.
        /// </summary>
        protected static Type DisambiguateRule(Type candidate1, Type candidate2, Type winner, Type loser)
        {
            if (candidate1 == winner && candidate2 == loser)
            {
                return winner;
            }

            if (candidate2 == winner && candidate1 == loser)
            {
                return winner;
            }

            return null;
        }

        /// <summary>
        /// Adapts a Comparator&lt;T&gt; delegate to the non-generic IComparer. Both arguments are
        /// cast to T, so an object of another type throws InvalidCastException.
        /// </summary>
        private class ComparerInvoker<T> : IComparer
        {
            private readonly Comparator<T> myCallback;


            public ComparerInvoker(Comparator<T> callback)
            {
                myCallback = callback;
            }

            public int Compare(object x, object y)
            {
                return myCallback((T) x, (T) y);
            }
        }

        /// <summary>
        /// Registers T's default comparer. It does not add T to the linear order.
        /// </summary>
        public void Compare<T>()
        {
            myComparers.Add(typeof(T), Comparer<T>.Default);
        }

        /// <summary>
        /// Registers the callback for T through ComparerInvoker. Like the overload above, it leaves
        /// the linear order unchanged.
        /// </summary>
        public void Compare<T>(Comparator<T> callback)
        {
            myComparers.Add(typeof(T), new ComparerInvoker<T>(callback));
        }

        /// <summary>
        /// Compare calls this on both arguments before any null or type check, so overrides decide
        /// which object is actually compared.
        /// </summary>
        protected virtual object Unwrap(object wrapper)
        {
            return wrapper;
        }
    }
}
