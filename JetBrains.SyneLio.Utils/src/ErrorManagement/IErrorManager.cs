using System;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.Utils.ErrorManagement
{
  /// <summary>
  /// Collects the errors of a piece of work instead of letting them end it.
  /// </summary>
  public interface IErrorManager
  {
    /// <summary>
    /// Runs the action; what it throws is reported as an error.
    /// </summary>
    void Catch([NotNull] Action action);

    [StringFormatMethod("format")]
    void ReportError([NotNull] string format, params object[] args);

    bool HasErrors { get; }

    /// <summary>
    /// The errors reported so far, one a line, in the order they came.
    /// </summary>
    [NotNull]
    string GetErrorsSummary();
  }
}
