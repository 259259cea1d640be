/*
 * Each test marks three separate ranges, 0 to 5, 10 to 15 and 20 to 25, then sets the span from 3
 * to 12 on or off; this span overlaps the first two ranges. Setting it on should merge them into 0
 * to 15. Setting it off should keep the parts outside the span, and 20 to 25 should stay
 * untouched.
 */
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData;
using JetBrains.Util;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The selected rows of a tree list view, kept as ranges of visible indices.
  /// </summary>
  public class RangeSetTrackerTests
  {
    [Fact]
    public void SelectingRowsOverTheFirstRangeJoinsItAndKeepsTheRangesAfterIt()
    {
      var tracker = new RangeSetTracker();
      tracker.SetOn(new TextRange(0, 5));
      tracker.SetOn(new TextRange(10, 15));
      tracker.SetOn(new TextRange(20, 25));

      tracker.SetOn(new TextRange(3, 12));

      Assert.Equal(new[] { new TextRange(0, 15), new TextRange(20, 25) }, tracker.Ranges.ToArray());
    }

    [Fact]
    public void UnselectingRowsKeepsThePartOfTheLastRangeAfterThem()
    {
      var tracker = new RangeSetTracker();
      tracker.SetOn(new TextRange(0, 5));
      tracker.SetOn(new TextRange(10, 15));
      tracker.SetOn(new TextRange(20, 25));

      tracker.SetOff(new TextRange(3, 12));

      Assert.Equal(new[] { new TextRange(0, 3), new TextRange(12, 15), new TextRange(20, 25) }, tracker.Ranges.ToArray());
    }
  }
}
