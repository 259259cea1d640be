using JetBrains.Application.DataContext;

namespace JetBrains.SyneLio.Coverage
{
  /// <summary>
  /// Data constants of the coverage integrations.
  /// </summary>
  public static class DataConstants
  {
    /// <summary>
    /// Present (non-null) in a data context only while the integration is enabled.
    /// </summary>
    public static readonly DataConstant<object> ENABLED = new DataConstant<object>("Coverage.Enabled");
  }
}
