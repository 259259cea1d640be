using System;

namespace JetBrains.CommandLine.Common.Options
{
  /// <summary>
  /// A command line the tool cannot run with; the message is shown to the user as it is.
  /// </summary>
  public class OptionException : Exception
  {
    public OptionException(string message)
      : base(message)
    {
    }

    public OptionException(string message, string optionName)
      : base(message)
    {
      OptionName = optionName;
    }

    /// <summary>
    /// The option the message is about, or null.
    /// </summary>
    public string OptionName { get; private set; }
  }
}
