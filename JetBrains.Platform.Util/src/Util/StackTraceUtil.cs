using System.Diagnostics;

namespace JetBrains.Util
{
  /// <summary>
  /// Stack traces taken to tell later where something began.
  /// </summary>
  public static class StackTraceUtil
  {
    /// <summary>
    /// The current stack as text, without this method's frame.
    /// </summary>
    /// <param name="skipCallerFrame">Also leave out the frame of the method that asks.</param>
    public static string CaptureAndFormatStackTrace(bool skipCallerFrame = false)
    {
      return new StackTrace(skipCallerFrame ? 2 : 1, true).ToString();
    }
  }
}
