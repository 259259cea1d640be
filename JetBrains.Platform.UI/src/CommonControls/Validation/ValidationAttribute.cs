/*
 * Declarative validation markers for form fields: each attribute carries a message and severity
 * and, through BuildValidator, builds a concrete validator for a control. The concrete attributes
 * delegate to ValidatorFactory and fetch the WindowsMessageHookManager from the global
 * PlatformObsoleteStatics container rather than receiving it. One checks that text is non-empty,
 * one checks path syntax, and one checks that the text names a file that doesn't exist yet.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  public abstract class ValidationAttribute : Attribute
  {
    private readonly string myMessage;
    private readonly ValidatorSeverity mySeverity;

    /// <summary>
    /// host is the object declaring the attributed field (ValidatorHarvester passes the form
    /// itself); the attributes here ignore it.
    /// </summary>
    public abstract IValidator BuildValidator(Control control, object host);

    public string Message
    {
      get { return myMessage; }
    }

    public ValidatorSeverity Severity
    {
      get { return mySeverity; }
    }

    /// <summary>
    /// A null message is rejected here, so Message is never null for subclasses; severity is stored
    /// as given.
    /// </summary>
    protected ValidationAttribute(string message, ValidatorSeverity severity)
    {
      if (message == null)
      {
        throw new ArgumentNullException("message");
      }

      myMessage = message;
      mySeverity = severity;
    }
  }

  [Obsolete("Cannot be injected, replace with validator provider.")]
  public class TextNotEmptyAttribute : ValidationAttribute
  {
    public TextNotEmptyAttribute(string message, ValidatorSeverity severity)
      : base(message, severity)
    {
    }

    public override IValidator BuildValidator(Control control, object host)
    {
      if (control == null)
      {
        throw new ArgumentNullException("control");
      }

      return ValidatorFactory.CreateTextNotEmptyValidator(
        control, Severity, Message, PlatformObsoleteStatics.Instance.GetComponent<WindowsMessageHookManager>());
    }
  }

  [Obsolete("Cannot be injected, replace with validator provider.")]
  public class TextIsValidPathAttribute : ValidationAttribute
  {
    public TextIsValidPathAttribute(string message, ValidatorSeverity severity)
      : base(message, severity)
    {
    }

    public override IValidator BuildValidator(Control control, object host)
    {
      if (control == null)
      {
        throw new ArgumentNullException("control");
      }

      return ValidatorFactory.CreateTextValidator(control, Severity, Message, IOUtil.IsValidPath,
                                                  PlatformObsoleteStatics.Instance.GetComponent<
                                                    WindowsMessageHookManager>());
    }
  }

  [Obsolete("Cannot be injected, replace with validator provider.")]
  public class FileNotExistsAttribute : ValidationAttribute
  {
    public FileNotExistsAttribute(string message, ValidatorSeverity severity)
      : base(message, severity)
    {
    }

    public override IValidator BuildValidator(Control control, object host)
    {
      return ValidatorFactory.CreateTextValidator(control, Severity, Message, FileNotExists,
                                                  PlatformObsoleteStatics.Instance.GetComponent<
                                                    WindowsMessageHookManager>());
    }

    /// <summary>
    /// Predicate for the validator: true only when the text is a usable path with no file at it.
    /// Empty text, text with invalid path characters, or text that fails to parse all count as
    /// invalid.
    /// </summary>
    private static bool FileNotExists(string s)
    {
      if (s == null)
      {
        throw new ArgumentNullException("s");
      }

      if (s.Length == 0)
      {
        return false;
      }
      // Such text fails validation without touching the file system.
      if (s.IndexOfAny(FileSystemDefinition.InvalidPathChars) != -1)
      {
        return false;
      }
      FileSystemPath path = FileSystemPath.TryParse(s);
      if (path.IsEmpty)
      {
        return false;
      }
      // Example: the path of an existing file yields false (invalid); a parseable path with
      // nothing on disk yields true.
      return !path.ExistsFile;
    }
  }
}
