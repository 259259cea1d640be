/*
 * NUnit tests pinning the expected results of IdentifierMatcher, which, as these cases show,
 * matches an abbreviation pattern against identifiers split into words at capital letters and
 * underscores. Most tests build a matcher from a pattern, an optional matching style (default,
 * BeginingOfIdentifier, MiddleOfIdentifier, EntireIdentifier) and optional case flags, then check
 * Matches on sample identifiers. Later tests also check the positions returned by MatchingIndicies
 * and the relative order of IdentifierMatcherUtils.CalculateScore. Local IsTrue and IsFalse
 * helpers throw AssertionException so any unmet expectation fails the test.
 */
using System.Linq;
using JetBrains.Text;
using NUnit.Framework;

namespace JetBrains.Util.Text
{
  [TestFixture]
  public class IdentifierMatcherTests
  {
    /// <summary>
    /// Throws NUnit's AssertionException directly, which NUnit reports as a failure of the running
    /// test.
    /// </summary>
    static void IsTrue(bool condition)
    {
      if (!condition)
        throw new AssertionException("Expected True, but was False");
    }

    static void IsFalse(bool condition)
    {
      if (condition)
        throw new AssertionException("Expected False, but was True");
    }

    /// <summary>
    /// Default style anchors at the first word: each pattern capital must start the next word in
    /// order, so TMV matches TreeModelView and longer names but not ATreeModelView.
    /// </summary>
    [Test]
    public void AllCapsTest()
    {
      var matcher = new IdentifierMatcher("TMV");
      IsTrue(matcher.Matches("TreeModelView"));
      // A word may not be skipped: Debug sits between Model and View.
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      // Underscores separate words just as capitals do.
      IsTrue(matcher.Matches("Tree_Model_View_Browser"));
      // View must start with a capital; a lowercase view is not treated as a word start.
      IsFalse(matcher.Matches("TreeModelviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsFalse(matcher.Matches("ATreeModelView"));
    }

    [Test]
    public void AllCapsTest_Middle()
    {
      // MiddleOfIdentifier lets the match begin at any word, so ATreeModelView and
      // TreeModelATreeModelView match, while the no-skip and capital-start rules still hold.
      var matcher = new IdentifierMatcher("TMV", IdentifierMatchingStyle.MiddleOfIdentifier);
      IsTrue(matcher.Matches("TreeModelView"));
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeModelviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsTrue(matcher.Matches("ATreeModelView"));
      IsTrue(matcher.Matches("TreeModelATreeModelView"));
    }

    [Test]
    public void AllCapsTest2()
    {
      // One pattern matches different identifiers whose consecutive words start with I, M and F.
      var matcher = new IdentifierMatcher("IMF");
      IsTrue(matcher.Matches("IMatchFunction"));
      IsTrue(matcher.Matches("IMetadataField"));
      IsTrue(matcher.Matches("IsMethodFilter"));
    }

    [Test]
    public void AllCapsTest_Entire()
    {
      // EntireIdentifier requires the pattern to account for every word, so a trailing Browser
      // makes the match fail.
      var matcher = new IdentifierMatcher("TMV", IdentifierMatchingStyle.EntireIdentifier);
      IsTrue(matcher.Matches("TreeModelView"));
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsFalse(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeModelviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsFalse(matcher.Matches("ATreeModelView"));
    }

    [Test]
    public void MixedTest1()
    {
      // A lowercase run after a capital must appear literally in that word: Tree matches, but Tre
      // followed by Model does not.
      var matcher = new IdentifierMatcher("TreeMV");
      IsTrue(matcher.Matches("TreeModelView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeModelviewBrowser"));
      IsFalse(matcher.Matches("TreModelView"));
    }

    [Test]
    public void MixedTest2()
    {
      // Uppercase pattern letters stay case-sensitive word starts: P cannot match the lowercase p
      // in Application, and Somewhat cannot be skipped, while the lowercase is still matches Is.
      var matcher = new IdentifierMatcher("isAP", IdentifierMatchingStyle.BeginingOfIdentifier);
      IsTrue(matcher.Matches("IsActionPrecompiled"));
      IsFalse(matcher.Matches("IsActionSomewhatPrecompiled"));
      IsFalse(matcher.Matches("IsApplicationActiveTracker"));
    }

    [Test]
    public void MixedTest2_Middle()
    {
      var matcher = new IdentifierMatcher("isAP", IdentifierMatchingStyle.MiddleOfIdentifier);
      IsTrue(matcher.Matches("IsActionPrecompiled"));
      IsFalse(matcher.Matches("IsActionSomewhatPrecompiled"));
      IsFalse(matcher.Matches("IsApplicationActiveTracker"));
      // Lowercase letters may also start a later word: in SomeInterestingSeriousActionPresent, i
      // and s land on Interesting and Serious, whereas someInterestingActionPresent has no word
      // starting with s.
      IsTrue(matcher.Matches("someIsterestingActionPresent"));
      IsFalse(matcher.Matches("someInterestingActionPresent"));
      IsFalse(matcher.Matches("SomeInterestingActionPresent"));
      IsTrue(matcher.Matches("SomeInterestingSeriousActionPresent"));
    }

    [Test]
    public void MixedTest_Middle2()
    {
      // With MatchInsideCaseInsensitive, vn matches ViewNode, view_node and the inner word Vnourb;
      // TreeModelViewBrowser has no n after View.
      var matcher = new IdentifierMatcher("vn", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchInsideCaseInsensitive);
      IsTrue(matcher.Matches("TreeModelViewNode"));
      IsTrue(matcher.Matches("great_view_node"));
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsFalse(matcher.Matches("TreeModelViewBrowser"));
      IsTrue(matcher.Matches("InvisibleVnourb"));
    }

    [Test]
    public void MixedTest_Dot()
    {
      // The dot is a literal; after it, the lowercase asp may match letters inside one word
      // (foo.asp) or the starts of Active, Server and Pages.
      var matcher = new IdentifierMatcher(".asp", IdentifierMatchingStyle.MiddleOfIdentifier);
      IsTrue(matcher.Matches("foo.asp"));
      IsTrue(matcher.Matches("blah.asp.bar"));
      IsTrue(matcher.Matches("Bar.ActiveServerPages"));
    }

    [Test]
    public void MixedTest3()
    {
      // Lowercase vb matches the capital run VB at the start, then R and T start Resolve and
      // Test2.
      var matcher = new IdentifierMatcher("vbRT", IdentifierMatchingStyle.BeginingOfIdentifier);
      IsTrue(matcher.Matches("VBResolveTest2"));
    }

    [Test]
    public void MixedTest_Entire()
    {
      var matcher = new IdentifierMatcher("TreeMV", IdentifierMatchingStyle.EntireIdentifier);
      IsTrue(matcher.Matches("TreeModelView"));
      IsFalse(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeModelviewBrowser"));
      IsFalse(matcher.Matches("TreModelView"));
    }

    [Test]
    public void MixedTest_Entire2()
    {
      // IsU matches IsUpper because the final U may be followed by lowercase letters, but IsUBER
      // has further capital words and Isuver has no capital U.
      var matcher = new IdentifierMatcher("IsU", IdentifierMatchingStyle.EntireIdentifier);
      IsTrue(matcher.Matches("IsU"));
      IsTrue(matcher.Matches("IsUpper"));
      IsFalse(matcher.Matches("IsUBER"));
      IsFalse(matcher.Matches("Isuver"));
    }

    [Test]
    public void AllLowerTest()
    {
      // An all-lowercase pattern may match word starts or continue literally inside a word: tmv
      // matches TreeModelView, TreeMviewBrowser, tmvalidate and trueMvalidate.
      var matcher = new IdentifierMatcher("tmv");
      IsTrue(matcher.Matches("TreeModelView"));
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsTrue(matcher.Matches("TreeMviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsTrue(matcher.Matches("tmv"));
      IsTrue(matcher.Matches("Tmv"));
      // The default style still requires the match to start at the first word, so NewTmv fails.
      IsFalse(matcher.Matches("NewTmv"));
      IsTrue(matcher.Matches("tmvalidate"));
      IsTrue(matcher.Matches("trueMvalidate"));
      // Modelingview has no word starting with v, and the lowercase v in it is not accepted.
      IsFalse(matcher.Matches("TreeModelingview"));

      // The middle word Anonymous cannot be skipped, so imt fails.
      matcher = new IdentifierMatcher("imt");
      IsFalse(matcher.Matches("IAnonymousMethodType"));      
    }

    [Test]
    public void AllLowerTest2()
    {
      // MatchPrefixCaseInsensitive together with BeginingOfIdentifier lets the lowercase idel
      // match IDeclaredElement.
      var matcher = new IdentifierMatcher("idel", IdentifierMatchingStyle.BeginingOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("IDeclaredElement"));
    }

    [Test]
    public void AllLowerTest_Entire()
    {
      // Same inputs as AllLowerTest, but only TreeModelView, tmv and Tmv are expected to match
      // entirely; names that matched the default style by leaving letters or words over now fail.
      var matcher = new IdentifierMatcher("tmv", IdentifierMatchingStyle.EntireIdentifier);
      IsTrue(matcher.Matches("TreeModelView"));
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsFalse(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeMviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsTrue(matcher.Matches("tmv"));
      IsTrue(matcher.Matches("Tmv"));
      IsFalse(matcher.Matches("NewTmv"));
      IsFalse(matcher.Matches("tmvalidate"));
      IsFalse(matcher.Matches("trueMvalidate"));
      IsFalse(matcher.Matches("TreeModelingview"));
    }

    [Test]
    public void WildCardsTest()
    {
      // * matches any run of characters; after it the pattern resumes with a lowercase e followed
      // by M and V as consecutive word starts.
      var matcher = new IdentifierMatcher("T*eMV");
      IsTrue(matcher.Matches("TreeModelView"));
      IsFalse(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeMviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsFalse(matcher.Matches("temv"));
      // TModelView has no e before Model, so the part after the star cannot match.
      IsFalse(matcher.Matches("TModelView"));
      IsFalse(matcher.Matches("Tmv"));
      IsFalse(matcher.Matches("NewTmv"));
      IsFalse(matcher.Matches("tmvalidate"));
      IsFalse(matcher.Matches("trueMvalidate"));
      IsFalse(matcher.Matches("TreeModelingview"));
    }

    [Test]
    public void WildCardsTest2()
    {
      // The second * lets words such as Debug sit between Model and View, and the lowercase e also
      // matches the capital E in TreEModel.
      var matcher = new IdentifierMatcher("T*eM*V");
      IsTrue(matcher.Matches("TreeModelView"));
      IsTrue(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreEModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsFalse(matcher.Matches("TreeMviewBrowser"));
      IsFalse(matcher.Matches("TreeModelview"));
      IsFalse(matcher.Matches("temv"));
      IsFalse(matcher.Matches("Tmv"));
      IsFalse(matcher.Matches("NewTmv"));
      IsFalse(matcher.Matches("tmvalidate"));
      IsFalse(matcher.Matches("trueMvalidate"));
      IsFalse(matcher.Matches("TreeModelingview"));
    }

    [Test]
    public void WildCardsTest3()
    {
      // A trailing * accepts anything after T and M, but M must still start the word right after
      // Tree, so TreEModelDebugView fails.
      var matcher = new IdentifierMatcher("TM*");
      IsTrue(matcher.Matches("TreeModelView"));
      IsTrue(matcher.Matches("TreeModelDebugView"));
      IsFalse(matcher.Matches("TreEModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsTrue(matcher.Matches("TreeMviewBrowser"));
      IsTrue(matcher.Matches("TreeModelview"));
      IsFalse(matcher.Matches("temv"));
      IsFalse(matcher.Matches("Tmv"));
      IsFalse(matcher.Matches("NewTmv"));
      IsFalse(matcher.Matches("tmvalidate"));
      IsFalse(matcher.Matches("trueMvalidate"));
      IsTrue(matcher.Matches("TreeModelingview"));
    }

    [Test]
    public void WildCardsTest4()
    {
      // The leading * skips the I; objectcreex is then spread over Object, Creation and
      // Expression.
      var matcher = new IdentifierMatcher("*objectcreex");
      IsTrue(matcher.Matches("IObjectCreationExpression"));
    }

    [Test]
    public void WildCardsTest5()
    {
      // Same pattern and identifier as WildCardsTest4.
      var matcher = new IdentifierMatcher("*objectcreex");
      IsTrue(matcher.Matches("IObjectCreationExpression"));
    }

    [Test]
    public void PrefixTest1()
    {
      // With MatchPrefixCaseInsensitive, a single i matches both id01 and Id02.
      var matcher = new IdentifierMatcher("i", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("id01"));
      IsTrue(matcher.Matches("Id02"));
    }

    [Test]
    public void PrefixTest2()
    {
      // nutr is expected to match both as the word starts N, U, T, R of NUnitTaskRunningInfo and
      // as the literal prefix of NutritionInformation.
      var matcher = new IdentifierMatcher("nutr", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("NUnitTaskRunningInfo"));
      IsTrue(matcher.Matches("NutritionInformation"));
    }

    [Test]
    public void PrefixTest3()
    {
      // With the flag, an all-capital pattern matches the same letters in any case.
      var matcher = new IdentifierMatcher("TTT", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("ttt"));
      IsTrue(matcher.Matches("Ttt"));
      IsTrue(matcher.Matches("TTT"));
    }

    [Test]
    public void PrefixTest4()
    {
      var matcher = new IdentifierMatcher("isap", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("IsActionPrecompiled"));
    }

    [Test]
    public void PrefixTest5()
    {
      // SBCO matches the word starts of SqlBulkCopyOptions.
      var matcher = new IdentifierMatcher("SBCO", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("SqlBulkCopyOptions"));
    }

    [Test]
    public void MatchingIndexTest1()
    {
      var matcher = new IdentifierMatcher("fio", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      var indicies = matcher.MatchingIndicies("FileIOPermissions");
      IsTrue(indicies != null);
      var list = indicies.ToList();
      IsTrue(list.Count == 3);
      IsTrue(list [0].TextIndex == 0);
      IsTrue(list [1].TextIndex == 4);
      IsTrue(list [2].TextIndex == 5);
    }

    [Test]
    public void EmptyFilterTest()
    {
      // An empty pattern matches every identifier, with or without the case flag.
      var matcher = new IdentifierMatcher("", IdentifierMatchingStyle.MiddleOfIdentifier, IdentifierMatchingFlags.MatchPrefixCaseInsensitive);
      IsTrue(matcher.Matches("ttt"));
      IsTrue(matcher.Matches("Ttt"));
      IsTrue(matcher.Matches("TTT"));
      IsTrue(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreEModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsTrue(matcher.Matches("sjdhfnsdkfn"));
    }

    [Test]
    public void EmptyFilterTest2()
    {
      var matcher = new IdentifierMatcher("", IdentifierMatchingStyle.MiddleOfIdentifier);
      IsTrue(matcher.Matches("ttt"));
      IsTrue(matcher.Matches("Ttt"));
      IsTrue(matcher.Matches("TTT"));
      IsTrue(matcher.Matches("TreeModelDebugView"));
      IsTrue(matcher.Matches("TreEModelDebugView"));
      IsTrue(matcher.Matches("TreeModelViewBrowser"));
      IsTrue(matcher.Matches("sjdhfnsdkfn"));
    }

    [Test]
    public void ScoreTest()
    {
      var matcher = new IdentifierMatcher("new", IdentifierMatchingStyle.MiddleOfIdentifier);
      // Scores are compared only relative to each other: the exact new scores below newItem, two
      // seven-letter names sharing the new prefix score equal, and New scores above new.
      IsTrue(IdentifierMatcherUtils.CalculateScore(matcher, "new") < IdentifierMatcherUtils.CalculateScore(matcher, "newItem"));
      IsTrue(IdentifierMatcherUtils.CalculateScore(matcher, "newBlah") == IdentifierMatcherUtils.CalculateScore(matcher, "newItem"));
      IsTrue(IdentifierMatcherUtils.CalculateScore(matcher, "New") > IdentifierMatcherUtils.CalculateScore(matcher, "new"));
    }
  }
}
