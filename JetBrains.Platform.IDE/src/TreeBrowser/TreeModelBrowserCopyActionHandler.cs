/*
 * Copies the selected part of a tree to the clipboard as UTF-8 text in Text format. The
 * parameterless constructor leaves the manager unset, and it is looked up on first use. The other
 * constructor takes the manager and passes "TextControl.Copy" to the base as the action it
 * overrides.
 */
using System.IO;
using System.Text;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using System.Windows.Forms;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.Copy")]
  public class TreeModelBrowserCopyActionHandler : SimpleOverridingActionHandler
  {
    private IExportTreeManager myExportTreeManager;

    // Resolver...
    public TreeModelBrowserCopyActionHandler()
    {
    }

    // Manual
    public TreeModelBrowserCopyActionHandler(IExportTreeManager exportTreeManager) : base("TextControl.Copy")
    {
      myExportTreeManager = exportTreeManager;
    }

    protected override bool IsAvailable(IDataContext context)
    {
      // The looked-up component is cached in the field, so later calls skip the lookup.
      myExportTreeManager = myExportTreeManager ?? PlatformObsoleteStatics.Instance.GetComponent<IExportTreeManager>();
      return myExportTreeManager.IsAvailable(context, ExportTreeViewFormat.Text);
    }

    protected override void ExecuteInternal(IDataContext context)
    {
      myExportTreeManager = myExportTreeManager ?? PlatformObsoleteStatics.Instance.GetComponent<IExportTreeManager>();
      var exporter = myExportTreeManager.GetExporter(context, ExportTreeViewFormat.Text, true);
      if (exporter == null)
        return;

      using (var mem = new MemoryStream())
      {
        // The export runs synchronously, with no progress display and no way to cancel.
        exporter(NullProgressIndicator.Instance, mem);
        mem.Flush();

        // GetBuffer returns the whole underlying array, which can be longer than the data written.
        // Only Length bytes are therefore decoded.
        Clipboard.SetText(Encoding.UTF8.GetString(mem.GetBuffer(), 0, (int) mem.Length));
      }
    }
  }
}
