using System;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace JetBrains.UI.Wpf
{
  public static class IAutomationEx
  {
    /// <summary>
    /// A presenter of the automation object: its content is the automation, and the view registered for the
    /// automation's type (a data template of <see cref="IAutomationViewsRegistry"/>) shows it.
    /// </summary>
    [NotNull]
    public static ContentControl CreateView([NotNull] this IAutomation automation)
    {
      if (automation == null) throw new ArgumentNullException("automation");
      return new ContentControl {Content = automation, Focusable = false};
    }
  }
}
