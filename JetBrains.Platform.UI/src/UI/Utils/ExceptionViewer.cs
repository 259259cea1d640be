/*
 * Shows an exception in a task dialog. The message is the main content, with an error icon, and
 * the full rendered exception text sits in a read-only scrollable box under a collapsible More
 * Details section. A null exception shows nothing, and expanded decides whether the details start
 * open.
 */
using System;
using System.Windows.Controls;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.UI.Utils
{
  /// <summary>
  /// <para>A utility class for showing instances of <see cref="Exception"/>.</para>
  /// </summary>
  public static class ExceptionViewer
  {
    public static void Show (Exception exception, string title, bool expanded = false)
    {
      if (exception == null)
        return;

      var dialog = new global::Avalon.Windows.Controls.TaskDialog();

      ThemedIconExtension.ApplyTo(dialog, global::Avalon.Windows.Controls.TaskDialog.MainIconProperty, CommonThemedIcons.ErrorLarge.Id, null);
      dialog.Title = title;
      dialog.Header = title;
      dialog.Content = exception.Message;      
      dialog.ExpansionPosition = global::Avalon.Windows.Controls.TaskDialogExpansionPosition.Below;
      dialog.MaxWidth = 600;
      dialog.ExpansionButtonContent = "More Details";
      dialog.IsExpanded = expanded;

      // The height is capped at 300 with both scroll bars visible, so long stack traces stay
      // inside the dialog, whose width is capped at 600.
      var textTexBox = new TextBox
      {
        MaxHeight = 300,
        IsReadOnly = true,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible,
        HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible,
        Text = ExceptionRenderer.RenderException(exception).FullText
      };

      dialog.ExpansionContent = textTexBox;

      dialog.Show();
    }
  }
}
