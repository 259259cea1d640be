/*
 * Checks Ant-style path pattern parsing and matching in AntPatternUtil. IsFileNameMatch is tested
 * against whole relative paths. ParsePattern is verified by printing its segment list through
 * AssertParseResult.
 */
using NUnit.Framework;

namespace JetBrains.Util
{
  [TestFixture]
  public class TestAntPatternUtil
  {
    private static void AssertParseResult(string pattern, string expectedResult)
    {
      var wildcards = AntPatternUtil.ParsePattern(pattern, false);
      // A null entry stands for a "**" segment and is printed that way. Other entries print their
      // Pattern text, and entries are joined with colons.
      var result = CollectionUtil.AggregateString(wildcards, ":", (sb, w) => sb.Append(w == null ? "**" : w.Pattern));
      Assert.AreEqual(expectedResult, result);
    }

    [Test]
    public void IsFileNameMatch()
    {
      Assert.IsTrue(AntPatternUtil.IsFileNameMatch("a*/**b**", "abc/ss/aa/vv/ggbbhh/qq"));
      Assert.IsFalse(AntPatternUtil.IsFileNameMatch("a*/**b**", "abc/ss/aa/vv/gghh/qq"));

      Assert.IsTrue(AntPatternUtil.IsFileNameMatch("**/bin/**.exe", "My/BiN/Debug/program.exe"));
      Assert.IsFalse(AntPatternUtil.IsFileNameMatch("**/bin/**.exe", "My/BiN/Debug/program.dll"));

      Assert.IsTrue(AntPatternUtil.IsFileNameMatch("**/bin/**.exe", "bin/program.exe"));

      Assert.IsTrue(AntPatternUtil.IsFileNameMatch("**aaa**ddd***ccc**", "aaa/aaa/ddd/ddd/ccc/ccc"));
      Assert.IsFalse(AntPatternUtil.IsFileNameMatch("**aaa**ddd***ccc**", "aaa/aaa/ccc/ccc"));

      // Per these cases, matching ignores case, ignores a leading ".\" segment and accepts a
      // backslash as a separator, on either the pattern or the path side.
      Assert.IsTrue(AntPatternUtil.IsFileNameMatch(@".\s.slN", "S.sln"));
      Assert.IsTrue(AntPatternUtil.IsFileNameMatch(@"s.slN", @".\S.sln"));

      Assert.IsFalse(AntPatternUtil.IsFileNameMatch(".", ""));
    }

    [Test]
    public void ParsePattern()
    {
      AssertParseResult(@"a///\\\\bcd", @"a:bcd");
      AssertParseResult(@"//", @"");
      // A run of stars alone collapses to one "**" entry. A "**" inside a segment splits it into a
      // "**" entry with "*" kept on the text side, so "**.exe" becomes "**" then "*.exe".
      AssertParseResult(@"*****/**.exe", @"**:*.exe");
      AssertParseResult(@"**/bin/**.dll", @"**:bin:**:*.dll");
      AssertParseResult(@"**a**b**/bin", @"**:*a*:**:*b*:**:bin");
      AssertParseResult(@"a**a**b**", @"a*:**:*a*:**:*b*:**");
      AssertParseResult(@"**a**b**d", @"**:*a*:**:*b*:**:*d");
      // ".." removes the preceding segment and is dropped when none remains, so "a/../../c" still
      // yields just "c".
      AssertParseResult(@"../a/b/c", @"a:b:c");
      AssertParseResult(@"a/../b/../c", @"c");
      AssertParseResult(@"a/b/c/..", @"a:b");
      AssertParseResult(@"a/../../c", @"c");
      AssertParseResult(@"a/b/../../c", @"c");
      AssertParseResult(@"a/b/c/../../../d", @"d");
    }
  }
}
