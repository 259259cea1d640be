using System.Collections.Generic;

namespace JetBrains.SyneLio.TestsSupport
{
  /// <summary>
  /// An integration that can locate and run tests in the other IDE product.
  /// </summary>
  public interface ITestsSupportProvider
  {
    IEnumerable<ITestNavigationPoint> GetNavigationPoints(string testName);

    void RunTests(IEnumerable<string> testNames);

    void AppendTestsToSession(IEnumerable<string> testNames, string sessionName);
  }
}
