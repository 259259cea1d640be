using JetBrains.TextControl.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Represents the current error stripe state.
  /// </summary>
  public enum ErrorStripeIndicatorState
  {
    /// <summary>
    /// The indicator states run from unset (hidden), through analysis disabled, paused and repaint pending, to the analysis result.
    /// </summary>
    Unset,
    DaemonDisabled,
    DaemonPaused,
    RepaintPending,
    Daemon
  }
}
