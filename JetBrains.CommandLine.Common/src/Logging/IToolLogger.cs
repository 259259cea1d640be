using JetBrains.Annotations;

namespace JetBrains.CommandLine.Common.Logging
{
  /// <summary>
  /// What a command-line tool tells its user while it runs. A message with arguments is a format string; without
  /// arguments it is written as it is. Debug messages show only while LogDebug is on.
  /// </summary>
  public interface IToolLogger
  {
    bool LogDebug { get; set; }

    [StringFormatMethod("format")]
    void Debug([NotNull] string format, params object[] args);

    [StringFormatMethod("format")]
    void Info([NotNull] string format, params object[] args);

    [StringFormatMethod("format")]
    void Warn([NotNull] string format, params object[] args);

    [StringFormatMethod("format")]
    void Error([NotNull] string format, params object[] args);

    /// <summary>
    /// Starts a named stage of the run; CloseBlock with the same name ends it.
    /// </summary>
    void OpenBlock([NotNull] string name);

    void CloseBlock([NotNull] string name);
  }
}
