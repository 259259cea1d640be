/*
 * Checks how AntPatternState advances through a parsed Ant pattern one path segment at a time.
 * AssertPatternState parses the pattern and builds a start state, either default or at the given
 * pattern positions. It enters one segment and compares the match result, joined with the new
 * positions, against the expected text.
 */
using JetBrains.Annotations;
using NUnit.Framework;

namespace JetBrains.Util
{
  [TestFixture]
  public class TestAntPatternState
  {
    private static void AssertPatternState(string pattern, [CanBeNull] int[] pos, string enter, string expectedResult)
    {
      var patternParsed = AntPatternUtil.ParsePattern(pattern, false);
      var state0 = pos == null ? new AntPatternState(patternParsed) : new AntPatternState(patternParsed, pos);
      AntPatternState.MatchResult res;
      var state1 = state0.Enter(enter, out res);
      var fullRes = res + " " + CollectionUtil.AggregateString(state1.PatternPositions, ":");
      Assert.AreEqual(expectedResult, fullRes);
    }

    [Test]
    public void PatternState()
    {
      AssertPatternState("a*", null, "a", "YES ");
      AssertPatternState("a*", null, "abc", "YES ");
      AssertPatternState("a*", null, "b", "NO ");
      AssertPatternState("a*/**", null, "b", "NO ");
      AssertPatternState("a*/**", null, "a", "YES 1");
      AssertPatternState("**", null, "b", "YES 0");
      AssertPatternState("**/a", null, "b", "MAYBELATER 0");
      AssertPatternState("**/a", null, "a", "YES 0");
      // A state may track several positions at once, so entering one segment can both keep and add
      // positions, as 0:2 becoming 0:2:2 shows.
      AssertPatternState("**/a/**/a", new[] {0, 2}, "a", "YES 0:2:2");
      AssertPatternState("**/a/**/b", new[] {0, 2}, "a", "MAYBELATER 0:2:2");
      AssertPatternState("**/a/**/b", new[] {0, 2}, "b", "YES 0:2");
      AssertPatternState("**/a/**/b", new[] {0, 2}, "c", "MAYBELATER 0:2");
    }
  }
}
