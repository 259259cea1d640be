using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Throw helpers for switches over values.
  /// </summary>
  public static class ExceptionUtil
  {
    /// <summary>
    /// For a value that no case of a switch handles.
    /// </summary>
    public static void ThrowUnexpectedEnumValue(object value)
    {
      throw new ArgumentOutOfRangeException("value", value, string.Format("Unexpected value {0}.", value));
    }
  }
}
