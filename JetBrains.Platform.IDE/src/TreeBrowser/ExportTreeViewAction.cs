/*
 * Handles the four export commands by looking up the export format for the command id it was
 * created with, then passing that format to the IExportTreeManager component. Update asks the
 * manager whether the export is available and Execute runs it. Both methods resolve the format
 * from the same static table the same way, so they always agree on it.
 */
using System.Collections.Generic;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.Export", "TreeModelBrowser.Export.Text", "TreeModelBrowser.Export.Xml", "TreeModelBrowser.Export.Html")]
  public class ExportTreeViewAction : IActionHandler
  {
    private const string EXPORT_ACTION_ID = "TreeModelBrowser.Export";
    private const string EXPORT_TEXT_ACTION_ID = "TreeModelBrowser.Export.Text";
    private const string EXPORT_XML_ACTION_ID = "TreeModelBrowser.Export.Xml";
    private const string EXPORT_HTML_ACTION_ID = "TreeModelBrowser.Export.Html";

    /// <summary>
    /// The plain export id and the explicit text id both map to Text, so the generic command
    /// exports plain text.
    /// </summary>
    private static readonly IDictionary<string, ExportTreeViewFormat> ourExportCommandFormats =
      new Dictionary<string, ExportTreeViewFormat>
        {
          { EXPORT_ACTION_ID, ExportTreeViewFormat.Text },
          { EXPORT_TEXT_ACTION_ID, ExportTreeViewFormat.Text },
          { EXPORT_XML_ACTION_ID, ExportTreeViewFormat.Xml },
          { EXPORT_HTML_ACTION_ID, ExportTreeViewFormat.Html }
        };

    private readonly string myActionId;

    public ExportTreeViewAction(string actionId)
    {
      myActionId = actionId;
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // An id missing from the table falls back to Text instead of failing.
      var exportFormat = ourExportCommandFormats.TryGetValue(myActionId, ExportTreeViewFormat.Text);
      return PlatformObsoleteStatics.Instance.GetComponent<IExportTreeManager>().IsAvailable(context, exportFormat);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var exportFormat = ourExportCommandFormats.TryGetValue(myActionId, ExportTreeViewFormat.Text);
      PlatformObsoleteStatics.Instance.GetComponent<IExportTreeManager>().Export(context, exportFormat, false);
    }
  }
}
