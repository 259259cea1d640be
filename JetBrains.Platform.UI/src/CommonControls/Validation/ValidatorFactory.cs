/*
 * Static helpers that wrap validity predicates into TextValidator or DynamicTextValidator
 * instances, converting plain string messages to RichText.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  public static class ValidatorFactory
  {
    public static IValidator CreateTextNotEmptyValidator(
      Control control, ValidatorSeverity severity, string message, WindowsMessageHookManager windowsMessageHookManager)
    {
      // Non-empty means neither null nor zero-length; text made only of spaces passes.
      return CreateTextValidator(control, severity, message, TextNotEmptyChecker, windowsMessageHookManager);
    }

    /// <summary>
    /// Overload whose callback returns both severity and message for a given text, for validators
    /// whose message varies.
    /// </summary>
    public static DynamicTextValidator CreateTextValidator(
      [NotNull] Control control, [NotNull] Func<string, JetTuple<ValidatorSeverity, RichText>> funcUpdate,
      WindowsMessageHookManager windowsMessageHookManager)
    {
      return new DynamicTextValidator(control, funcUpdate, windowsMessageHookManager);
    }

    public static IValidator CreateTextValidator(
      [NotNull] Control control, ValidatorSeverity severity, [NotNull] string message,
      [NotNull] Func<string, bool> funcIsValid, WindowsMessageHookManager windowsMessageHookManager)
    {
      // The cast turns the string into RichText; control and predicate are null-checked by the
      // TextValidator constructor.
      return new TextValidator(control, severity, (RichText)message, funcIsValid, windowsMessageHookManager);
    }

    private static bool TextNotEmptyChecker(string s)
    {
      return !string.IsNullOrEmpty(s);
    }
  }
}
