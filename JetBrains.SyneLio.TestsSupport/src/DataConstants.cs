using JetBrains.Application.DataContext;

namespace JetBrains.SyneLio.TestsSupport
{
  /// <summary>
  /// Data constants of the tests support integrations.
  /// </summary>
  public static class DataConstants
  {
    /// <summary>
    /// Present (non-null) in a data context only while the integration is enabled.
    /// </summary>
    public static readonly DataConstant<object> ENABLED = new DataConstant<object>("TestsSupport.Enabled");
  }
}
