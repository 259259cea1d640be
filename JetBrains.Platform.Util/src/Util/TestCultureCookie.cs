/*
 * NUnit checks that CultureCookie switches the current thread's culture for the span of a using
 * block and, on dispose, restores the culture that was current when the cookie was created.
 */
using System.Globalization;
using System.Threading;
using NUnit.Framework;

namespace JetBrains.Util
{
  [TestFixture]
  public class TestCultureCookie
  {
    [Test]
    public void SetCulture()
    {
      // Captured before the cookie exists, so the restore can be checked after the block.
      var oldCulture = Thread.CurrentThread.CurrentCulture;
      var newCulture = CultureInfo.CreateSpecificCulture("ru-RU");
      using (CultureCookie.SetCulture(newCulture))
      {
        Assert.AreEqual("ru-RU", Thread.CurrentThread.CurrentCulture.Name);
      }
      Assert.AreEqual(oldCulture, Thread.CurrentThread.CurrentCulture);
    }

    [Test]
    public void SetCultureAndRestoreFromAny()
    {
      var oldCulture = Thread.CurrentThread.CurrentCulture;
      var newCulture = CultureInfo.CreateSpecificCulture("ru-RU");
      using (CultureCookie.SetCulture(newCulture))
      {
        Assert.AreEqual("ru-RU", Thread.CurrentThread.CurrentCulture.Name);
        // Any change of the current culture within cookie's scope should not matter.
        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("fr-FR");
      }
      // The restore uses the culture saved at creation, so the fr-FR assignment made inside the
      // block is overwritten on dispose.
      Assert.AreEqual(oldCulture, Thread.CurrentThread.CurrentCulture);
    }

    [Test]
    public void SetInvariantCulture()
    {
      var oldCulture = Thread.CurrentThread.CurrentCulture;
      using (CultureCookie.SetInvariantCulture())
      {
        Assert.AreEqual(CultureInfo.CurrentCulture, Thread.CurrentThread.CurrentCulture);
      }
      Assert.AreEqual(oldCulture, Thread.CurrentThread.CurrentCulture);
    }

  }
}
