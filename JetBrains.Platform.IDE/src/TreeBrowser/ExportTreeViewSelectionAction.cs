/*
 * Handles three export-selection actions, one handler instance for each action id. Update and
 * Execute both map the stored id to a format through a static table, falling back to Text for an
 * unknown id. Both then delegate to the shell's IExportTreeManager, found through the static
 * component lookup. Execute exports only the selection.
 */
using System.Collections.Generic;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler(EXPORT_SELECTION_TEXT_ACTION_ID, EXPORT_SELECTION_XML_ACTION_ID, EXPORT_SELECTION_HTML_ACTION_ID)]
  public class ExportTreeViewSelectionAction : IActionHandler
  {
    private readonly string myActionId;

    /// <summary>
    /// The id tells this instance which of the three ids in the attribute it serves, and therefore
    /// which format it uses.
    /// </summary>
    public ExportTreeViewSelectionAction(string actionId)
    {
      myActionId = actionId;
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var format = ourExportCommandFormats.TryGetValue(myActionId, ExportTreeViewFormat.Text);
      // Availability is decided by the manager alone; nextUpdate is never called.
      return PlatformObsoleteStatics.Instance.GetComponent<IExportTreeManager>().IsAvailable(context, format);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var format = ourExportCommandFormats.TryGetValue(myActionId, ExportTreeViewFormat.Text);

      PlatformObsoleteStatics.Instance.GetComponent<IExportTreeManager>().Export(context, format, true);
    }

    #region Action ids

    private const string EXPORT_SELECTION_TEXT_ACTION_ID = "TreeModelBrowser.ExportSelection.Text";
    private const string EXPORT_SELECTION_XML_ACTION_ID = "TreeModelBrowser.ExportSelection.Xml";
    private const string EXPORT_SELECTION_HTML_ACTION_ID = "TreeModelBrowser.ExportSelection.Html";

    #endregion
    #region Action - export mapping

    /// <summary>
    /// Keys must match the ids in the ActionHandler attribute. An id missing from this table
    /// exports as Text without any error.
    /// </summary>
    private static readonly IDictionary<string, ExportTreeViewFormat> ourExportCommandFormats = new Dictionary<string, ExportTreeViewFormat>
    {
      {EXPORT_SELECTION_TEXT_ACTION_ID, ExportTreeViewFormat.Text},
      {EXPORT_SELECTION_XML_ACTION_ID, ExportTreeViewFormat.Xml},
      {EXPORT_SELECTION_HTML_ACTION_ID, ExportTreeViewFormat.Html}
    };

    #endregion
  }
}
