/*
 * Three NUnit tests for the launcher: Passes prints a line and passes, Fails fails with "two and
 * two" under category Failing, and Ignored is skipped.
 */
using System;
using NUnit.Framework;

namespace NUnitSample
{
  [TestFixture]
  public class SampleFixture
  {
    [Test]
    public void Passes()
    {
      Console.WriteLine("output of a passing test");
      Assert.AreEqual(4, 2 + 2);
    }

    [Test, Category("Failing")]
    public void Fails()
    {
      Assert.AreEqual(5, 2 + 2, "two and two");
    }

    [Test, Ignore("not ready yet")]
    public void Ignored()
    {
    }
  }
}
