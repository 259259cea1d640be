/*
 * Export provider for tree model browsers. It applies whenever the context holds both the tree
 * model view and the descriptor, whatever the format. GetExporter returns a delegate that asks the
 * descriptor to export the view. It uses the descriptor's title as the title and the view as the
 * parent window.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.UI.Application;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.TreeView;
using System.Windows.Forms;

namespace JetBrains.IDE.TreeBrowser
{
  [ShellComponent]
  public class TreeModelBrowserExportProvider : ExportTreeProviderBase
  {
    public TreeModelBrowserExportProvider([NotNull] UITaskExecutorSwitchingImplementation uiTaskExecutorSwitchingImplementation, IMainWindow mainWindow = null)
      : base(uiTaskExecutorSwitchingImplementation, mainWindow)
    {
    }

    public override bool IsApplicable(IDataContext context, ExportTreeViewFormat exportFormat)
    {
      // The format is not checked; only the presence of both data values is.
      return context.CheckAllNotNull(TreeModelBrowser.TREE_MODEL_VIEW, TreeModelBrowser.TREE_MODEL_DESCRIPTOR);
    }

    public override Action<IProgressIndicator, Stream> GetExporter(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection, out string title, out IWin32Window uiParent)
    {
      title = null;
      uiParent = null;

      var view = context.GetData(TreeModelBrowser.TREE_MODEL_VIEW);
      if (view == null) return null;

      // The descriptor must also be a TreeModelBrowserDescriptorBase. Otherwise the result is null
      // even though IsApplicable returned true.
      var descriptor = context.GetData(TreeModelBrowser.TREE_MODEL_DESCRIPTOR) as TreeModelBrowserDescriptorBase;
      if (descriptor == null) return null;

      title = descriptor.Title.Value;
      uiParent = view;

      // The closure captures the view, format and selection flag, and it runs later with the
      // stream and progress supplied by the caller.
      return (progress, output) => descriptor.ExportTreeView(view, exportFormat, onlySelection, output, progress);
    }
  }
}
