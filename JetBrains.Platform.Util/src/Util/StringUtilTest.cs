/*
 * Checks that StringUtil.Times prefixes the count. Only 1 and -1 keep the noun singular, and the
 * last word of the noun is pluralized, including irregular forms.
 */
using NUnit.Framework;

namespace JetBrains.Util
{
  [TestFixture]
  public class StringUtilTest
  {
    [Test]
    public void TestTimes()
    {
      Assert.AreEqual("1 hour", StringUtil.Times(1, "hour"));
      Assert.AreEqual("2 times", StringUtil.Times(2, "time"));
      Assert.AreEqual("0 children", StringUtil.Times(0, "child"));
      Assert.AreEqual("-1 exception", StringUtil.Times(-1, "exception"));
      Assert.AreEqual("10 inglorious bastards", StringUtil.Times(10, "inglorious bastard"));
    }
  }
}
