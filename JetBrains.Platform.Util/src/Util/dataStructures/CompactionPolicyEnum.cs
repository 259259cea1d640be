using System;

namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// When a compact collection gives back its free space; Manual alone means only on request.
  /// </summary>
  [Flags]
  public enum CompactionPolicyEnum
  {
    Manual = 0,
    Auto = 1,
    CompactWhenEmptyToAllRatioTooHigh = 2,
    CompactWhenFreeCountTooHigh = 4,
    CompactToExactFitOnManualCompact = 8
  }
}
