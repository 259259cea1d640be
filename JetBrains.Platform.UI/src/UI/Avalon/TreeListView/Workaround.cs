/*
 * Declares an internal static class holding an empty nested subclass of ActivityLog2Serializer.
 */
using JetBrains.ActivityTracking.obsolete;
using JetBrains.ActivityTracking;

namespace JetBrains.UI.Avalon.TreeListView
{
    internal static class Workaround
    {
        public class WrokarountI : ActivityLog2Serializer
        {
        }
    }
}
