/*
 * Serializable, flag-marked set of risk group modes, from recently failed to disabled.
 */
using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  [Flags]
  public enum RiskGroupMode
  {
    RECENTLY_FAILED = 0,
    NEW_AND_MODIFIED = 0x1,
    RECENTLY_FAILED_AND_NEW_AND_MODIFIED = 0x2,
    DISABLED = 0x3,
  }
}
