using System;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Which way a binding copies values; tested as flags.
  /// </summary>
  [Flags]
  public enum DataFlowDirection
  {
    None = 0,
    FromSource = 1,
    FromTarget = 2,
    BothWays = FromSource | FromTarget,
    Both = BothWays,
    TwoWays = BothWays,
    ForwardOnly = FromSource,
    FromSourceToTarget = FromSource,
    OneWay = FromSource,
    ToTarget = FromSource,
    TargetToSource = FromTarget,
    // Binds a control to its counterpart property: the control's value first, then changes either way.
    ToCounterpart = BothWays
  }
}
