/*
 * Small checks on struct enumerators. Each one works on its own copy of the enumerator, so the
 * caller's enumerator does not move.
 */
using System.Collections;

namespace JetBrains.Util.Collections
{
    public static class EnumeratorExt
    {
        public static bool Any<TEnumerator>(this TEnumerator source)
            where TEnumerator : struct, IEnumerator
        {
            return source.MoveNext();
        }

        public static bool CountEq<TEnumerator>(this TEnumerator source, int expectedCount)
            where TEnumerator : struct, IEnumerator
        {
            int count = 0;
            // Stops after counting expectedCount + 1 elements. Example: expecting 2 over 5 items
            // counts to 3 and returns false. A negative expectedCount never enters the loop, so it
            // returns false.
            while (count <= expectedCount && source.MoveNext())
                count++;
            return count == expectedCount;
        }

        public static bool CountLeq<TEnumerator>(this TEnumerator source, int expectedCount)
            where TEnumerator : struct, IEnumerator
        {
            int count = 0;
            while (count <= expectedCount && source.MoveNext())
                count++;
            // Uses the same bounded loop, and is true when no more than expectedCount elements
            // were found.
            return count <= expectedCount;
        }
    }
}
