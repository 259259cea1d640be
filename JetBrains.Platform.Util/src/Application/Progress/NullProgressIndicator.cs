using System.Diagnostics;

namespace JetBrains.Application.Progress
{
  /// <summary>
  /// Null implementation of <see cref="IProgressIndicator"/> performing no effective operations.
  /// </summary>
  public class NullProgressIndicator : ProgressIndicatorBase
  {
    /// <summary>
    /// Every Instance access returns a fresh object, so cancel state is never shared between
    /// callers.
    /// </summary>
    [DebuggerStepThrough]
    protected NullProgressIndicator()
    {
    }

    /// <summary>
    /// Returns a new instance of <see cref="NullProgressIndicator"/>.
    /// </summary>
    public static NullProgressIndicator Instance
    {
      [DebuggerStepThrough]
      get { return new NullProgressIndicator(); }
    }
  }
}
