using System;

namespace JetBrains.CommandLine.Common.Options
{
  /// <summary>
  /// Marks a property of an options class as a command-line switch: /Key or /ShortKey, with the value after ':' or '='.
  /// DefaultValue is what the help text reports as the default; the options class sets the default itself.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public class OptionAttribute : Attribute
  {
    public string Key { get; set; }

    public string ShortKey { get; set; }

    public string Description { get; set; }

    public object DefaultValue { get; set; }
  }
}
