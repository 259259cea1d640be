using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
  /// <summary>
  /// Configuration for risk group of tests to launch
  /// </summary>
  [Serializable, Flags]
  public enum RiskGroupMode
  {
    /// <summary>
    /// Values run from 0 to 3 in order, despite Flags, and are not separate bits to combine.
    /// </summary>
    RECENTLY_FAILED = 0, 
    /// <summary>
    /// new and modified tests
    /// </summary>
    NEW_AND_MODIFIED = 1, 
    /// <summary>
    /// new and modified OR recently failed tests
    /// </summary>
    RECENTLY_FAILED_AND_NEW_AND_MODIFIED = 2,
    /// <summary>
    /// no risk-group based configuration 
    /// </summary>
    DISABLED = 3
  }
}
