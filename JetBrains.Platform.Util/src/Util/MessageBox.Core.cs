/*
 * Shows message boxes through a list of handlers, tried from the most recently added. When none
 * gives an answer, it logs an error and returns IDCLOSE. The helper methods differ only in flags,
 * caption and owner window, and they map the returned command to a bool or a nullable bool. The
 * list starts with a handler that calls the Win32 MessageBoxW with a product-prefixed caption.
 */
using System;
using System.Windows;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;


namespace JetBrains.Util
{
  public static class MessageBox
  {
    /// <summary>
    /// A handler returns null to pass to the next one; handlers added to this list are tried before
    /// those added earlier.
    /// </summary>
    public static readonly ListEvents<Func<IntPtr, string, string, MessageBoxFlags, DialogBoxCommandId?>> MessageBoxHandlers =
      new ListEvents<Func<IntPtr, string, string, MessageBoxFlags, DialogBoxCommandId?>>(
        EternalLifetime.Instance, "MessageBoxHandlers"){SimpleSystemMessageBoxHandler};

    public static DialogBoxCommandId ShowCore(IntPtr window, [NotNull] string text, [NotNull] string caption, MessageBoxFlags flags)
    {
      if (text == null)
        throw new ArgumentNullException("text");
      if (caption == null)
        throw new ArgumentNullException("caption");

      // Walks from the end, so a handler added later overrides the system one. A handler that
      // throws is logged and the next one is tried.
      for (var i = MessageBoxHandlers.Count - 1; i >= 0; i--)
      {
        DialogBoxCommandId? result = null;
        try
        {
          result = MessageBoxHandlers[i](window, text, caption, flags);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
        if (result != null)
          return result.Value;
      }

      Logger.LogError("Could not show the message box. There are no message box handlers.\n\n{0}\n{1}", caption, text);
      // IDCLOSE is returned when every handler declines or throws; ShowYesNo then yields false and
      // ShowYesNoCancel yields null.
      return DialogBoxCommandId.IDCLOSE;
    }

    public static void ShowError([NotNull] string text)
    {
      ShowCore(IntPtr.Zero, text, "", MessageBoxFlags.Error);
    }

    public static void ShowError([NotNull] string text, [NotNull] string caption)
    {
      ShowCore(IntPtr.Zero, text, caption, MessageBoxFlags.Error);
    }

    public static void ShowError([NotNull] string text, [NotNull] string caption, IntPtr window)
    {
      ShowCore(window, text, caption, MessageBoxFlags.Error);
    }

    public static void ShowExclamation([NotNull] string text)
    {
      ShowCore(IntPtr.Zero, text, "", MessageBoxFlags.Exclamation);
    }

    public static void ShowExclamation([NotNull] string text, [NotNull] string caption)
    {
      ShowCore(IntPtr.Zero, text, caption, MessageBoxFlags.Exclamation);
    }

    public static void ShowExclamation([NotNull] string text, [NotNull] string caption, IntPtr window)
    {
      ShowCore(window, text, caption, MessageBoxFlags.Exclamation);
    }

    public static void ShowInfo([NotNull] string text)
    {
      ShowCore(IntPtr.Zero, text, "", MessageBoxFlags.Information);
    }

    public static void ShowInfo([NotNull] string text, [NotNull] string caption)
    {
      ShowCore(IntPtr.Zero, text, caption, MessageBoxFlags.Information);
    }

    public static void ShowInfo([NotNull] string text, [NotNull] string caption, IntPtr window)
    {
      ShowCore(window, text, caption, MessageBoxFlags.Information);
    }

    public static DialogBoxCommandId ShowMessageBox(
      [NotNull] string text, [NotNull] string caption, IntPtr window, MbButton button, MbIcon icon)
    {
      // Button and icon values are ORed into one flag word, which is what MessageBoxW expects.
      return ShowCore(window, text, caption, ((MessageBoxFlags)((uint)button | (uint)icon)));
    }

    public static DialogBoxCommandId ShowMessageBox([NotNull] string text, [NotNull] string caption, MbButton button, MbIcon icon)
    {
      return ShowCore(IntPtr.Zero, text, caption, ((MessageBoxFlags)((uint)button | (uint)icon)));
    }

    public static DialogBoxCommandId ShowMessageBox([NotNull] string text, MbButton button, MbIcon icon)
    {
      return ShowCore(IntPtr.Zero, text, "", ((MessageBoxFlags)((uint)button | (uint)icon)));
    }

    public static bool ShowYesNo(string text)
    {
      // Only IDYES counts as yes; a closed box or a failure gives false.
      return ShowCore(IntPtr.Zero, text, "", MessageBoxFlags.YesNo | MessageBoxFlags.Question) == DialogBoxCommandId.IDYES;
    }

    public static bool ShowYesNo(string text, string caption)
    {
      return ShowCore(IntPtr.Zero, text, caption, MessageBoxFlags.YesNo | MessageBoxFlags.Question) == DialogBoxCommandId.IDYES;
    }

    public static bool ShowYesNo(string text, string caption, IntPtr window)
    {
      return ShowCore(window, text, caption, MessageBoxFlags.YesNo | MessageBoxFlags.Question) == DialogBoxCommandId.IDYES;
    }

    public static bool? ShowYesNoCancel(string text)
    {
      // IDYES maps to true and IDNO to false; cancel, close or any other result maps to null.
      switch (ShowCore(IntPtr.Zero, text, "", MessageBoxFlags.YesNoCancel | MessageBoxFlags.Question))
      {
        case DialogBoxCommandId.IDYES:
          return true;
        case DialogBoxCommandId.IDNO:
          return false;
        default:
          return null;
      }
    }

    public static bool? ShowYesNoCancel(string text, string caption)
    {
      switch (ShowCore(IntPtr.Zero, text, caption, MessageBoxFlags.YesNoCancel | MessageBoxFlags.Question))
      {
        case DialogBoxCommandId.IDYES:
          return true;
        case DialogBoxCommandId.IDNO:
          return false;
        default:
          return null;
      }
    }

    public static bool? ShowYesNoCancel(string text, string caption, IntPtr window)
    {
      switch (ShowCore(window, text, caption, MessageBoxFlags.YesNoCancel | MessageBoxFlags.Question))
      {
        case DialogBoxCommandId.IDYES:
          return true;
        case DialogBoxCommandId.IDNO:
          return false;
        default:
          return null;
      }
    }

    /// <summary>
    /// Builds the caption from CompanyInfo.Name plus " Product". An empty caption becomes that
    /// text, and a caption not already starting with it gets it as a prefix, joined by unknown:
    /// "Save" becomes the prefix followed by " – Save". A zero hWnd shows the box with no owner
    /// window. The MessageBoxW result is cast to DialogBoxCommandId and is never null, so this
    /// handler always ends the search.
    /// </summary>
    private static unsafe DialogBoxCommandId? SimpleSystemMessageBoxHandler(IntPtr hWnd,
      [NotNull] string text, [NotNull] string caption, MessageBoxFlags flags)
    {
      const string unknown = "–";

      var productName = CompanyInfo.Name + " Product";
      if (caption.Length == 0)
        caption = productName;
      else if (!caption.StartsWith(productName))
        caption = productName + " " + unknown + " " + caption;

      return (DialogBoxCommandId)
             User32Dll.MessageBoxW(((void*)hWnd), text, caption, unchecked((uint)flags));
    }
  }
}
