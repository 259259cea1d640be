/*
 * Code-behind for the plugins page view, which registers rich-text rendering and shows exception
 * details on request.
 */
using System;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Application.PluginSupport
{
  public partial class PluginsPageView : UserControl
  {
    public PluginsPageView()
    {
      InitializeComponent();
      AvalonTemplates.RegisterView<RichText.RichText, Controls.RichTextView>(Resources);
    }

    private void OnShowException([CanBeNull] object parameter)
    {
      // Any parameter that is not an Exception, null included, is ignored.
      Exception exception = parameter as Exception;
      if (exception == null)
        return;
      Utils.ExceptionViewer.Show(exception, "Exception Details", true);
    }
  }
}
