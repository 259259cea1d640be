/*
 * Orders IPriority objects by priority scaled by a direction: with direction -1, comparing
 * priority 5 to 3 gives -1, so 5 sorts first.
 */
using System.Collections;

namespace JetBrains.SyneLio.NUnitCommon
{
    public class PriorityComparer : IComparer
    {
        public PriorityComparer(int direction)
        {
            myDirection = direction;
        }

        public int Compare(object x, object y)
        {
            var px = (IPriority) x;
            var py = (IPriority) y;
            return myDirection*(px.Priority.CompareTo(py.Priority));
        }

        private readonly int myDirection;
    }
}
