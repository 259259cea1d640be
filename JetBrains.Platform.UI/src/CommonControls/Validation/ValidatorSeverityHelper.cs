/*
 * Maps each ValidatorSeverity to how a validation result is presented: whether the user may go on
 * past it, what heading precedes the messages, and whether one or all messages are shown. Each
 * method throws ArgumentOutOfRangeException for an enum value outside the four handled ones.
 */
using System;

namespace JetBrains.CommonControls.Validation
{
  public static class ValidatorSeverityHelper
  {
    public enum ShowValidatorMessages
    {
      None,
      One,
      All
    }

    public static readonly string MessageBoxTitle = "Data Validation";
    public static readonly string IgnoreSuffix = "Would you like to continue anyway?";

    /// <summary>
    /// Only the two warning levels can be ignored; Error blocks, and None also returns false.
    /// </summary>
    public static bool CanIgnore(ValidatorSeverity severity)
    {
      switch (severity)
      {
        case ValidatorSeverity.None:
          return false;
        case ValidatorSeverity.Warning:
          return true;
        case ValidatorSeverity.ImportantWarning:
          return true;
        case ValidatorSeverity.Error:
          return false;
        default:
          throw new ArgumentOutOfRangeException("severity", severity, "Unexpected severity value.");
      }
    }

    public static string SeverityToMessagePrefix(ValidatorSeverity severity)
    {
      switch (severity)
      {
        case ValidatorSeverity.None:
          return "Validation: passed.";
        case ValidatorSeverity.Warning:
          return "The validation has succeeded with warnings:";
        case ValidatorSeverity.ImportantWarning:
          return "The validation has succeeded with critical warnings:";
        case ValidatorSeverity.Error:
          // Errors get no heading, so the message text itself comes first.
          return "";
        default:
          throw new ArgumentOutOfRangeException("severity", severity, "Unexpected severity value.");
      }
    }

    public static ShowValidatorMessages SeverityToMessageDisplay(ValidatorSeverity severity)
    {
      switch (severity)
      {
        case ValidatorSeverity.None:
          return ShowValidatorMessages.None;
        case ValidatorSeverity.Warning:
          return ShowValidatorMessages.All;
        case ValidatorSeverity.ImportantWarning:
          return ShowValidatorMessages.All;
        case ValidatorSeverity.Error:
          // For errors a single message is shown, while both warning levels list all of them.
          return ShowValidatorMessages.One;
        default:
          throw new ArgumentOutOfRangeException("severity", severity, "Unexpected severity value.");
      }
    }
  }
}
