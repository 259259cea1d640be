/*
 * Base for export providers that write a tree export into a temporary file and then show that file
 * in an export dialog. Subclasses decide applicability and build the writer delegate in
 * GetExporter. Export picks a file extension from the format, runs the writer as a cancelable task
 * with progress reporting, and opens the dialog on the resulting file. The dialog's parent is the
 * window returned by GetExporter, or the main window when none is returned.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.UI.Application;
using JetBrains.UI.Application.Progress;
using JetBrains.Util;
using System.Windows.Forms;

namespace JetBrains.IDE.TreeBrowser
{
  public abstract class ExportTreeProviderBase : IExportTreeProvider
  {
    [NotNull]
    private readonly UITaskExecutorSwitchingImplementation myUITaskExecutorSwitchingImplementation;

    [CanBeNull]
    private readonly IMainWindow myMainWindow;

    protected ExportTreeProviderBase([NotNull] UITaskExecutorSwitchingImplementation uiTaskExecutorSwitchingImplementation, IMainWindow mainWindow = null)
    {
      myUITaskExecutorSwitchingImplementation = uiTaskExecutorSwitchingImplementation;
      myMainWindow = mainWindow;
    }

    public abstract bool IsApplicable(IDataContext context, ExportTreeViewFormat exportFormat);

    public bool Export(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection)
    {
      string fileExtension;
      // Html gives ".html", Xml gives ".xml", and any other value, including Text, gives ".txt".
      switch (exportFormat)
      {
        case ExportTreeViewFormat.Html:
          fileExtension = ".html";
          break;
        case ExportTreeViewFormat.Xml:
          fileExtension = ".xml";
          break;
        default:
          fileExtension = ".txt";
          break;
      }

      string title;
      IWin32Window uiParent;
      var exporter = GetExporter(context, exportFormat, onlySelection, out title, out uiParent);
      if (exporter == null)
        return false;

      // Both values may be null, in which case the executor and the dialog get no parent window.
      var parent = uiParent ?? myMainWindow;

      // Assigned inside the task body; it stays Empty if that body never runs.
      var tempFile = FileSystemPath.Empty;
      var taskExecutor = myUITaskExecutorSwitchingImplementation.CreateExecutor(TaskThreadAffinity.Primary, parent);
      if (!taskExecutor.ExecuteTask("Export " + title, TaskCancelable.Yes, progress =>
        {
          progress.TaskName = "Preparing data...";
          // The exporter writes straight into the temporary file's stream, and the task's progress
          // is passed through so a long export reports its state and can be cancelled.
          tempFile = FileSystemDefinition.CreateTemporaryFile(null, fileExtension, "", stream => exporter(progress, stream));
        }))
      {
        // Then save could be cancelled - no need to display dialog
        return false;
      }

      using (var exportTreeViewDialog = new ExportTreeViewDialog(myUITaskExecutorSwitchingImplementation.Product, title, exportFormat, tempFile))
        return exportTreeViewDialog.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary>
    /// A null exporter comes with a null title, and a non-null exporter with a non-null title, so
    /// after the null check Export can use the title in the task name and the dialog.
    /// </summary>
    [ContractAnnotation("=>null,title:null;=>notnull,title:notnull")]
    public abstract Action<IProgressIndicator, Stream> GetExporter(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection, out string title, out IWin32Window uiParent);
  }
}
