using JetBrains.TextControl.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Represents the current error stripe state.
  /// </summary>
  public enum ErrorStripeIndicatorState
  {
    /// <summary>
    /// The indicator states run from hidden, through off, invalid and working, to on.
    /// </summary>
    HIDDEN,
    OFF,
    INVALID,
    WORKING,
    ON
  }
}
