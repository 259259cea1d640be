using JetBrains.SyneLio.Common.ErrorHandling;

namespace JetBrains.SyneLio.TestsSupport
{
  /// <summary>
  /// Raised by a tests support provider (the other IDE product's integration) when a test request cannot be served.
  /// </summary>
  public class TestsSupportException : SyneLioException
  {
    public TestsSupportException(string message)
      : base(message)
    {
    }
  }
}
