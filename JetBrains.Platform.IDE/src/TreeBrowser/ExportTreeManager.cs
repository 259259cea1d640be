/*
 * Sends each export request to the first registered provider whose IsApplicable accepts the data
 * context and format. The constructor also registers a copy action handler, built around this
 * manager, for the given lifetime. IsAvailable, Export and GetExporter search the provider
 * sequence in the same order, so for one context and format the same provider handles all three.
 * When no provider applies, Export does nothing and GetExporter returns null.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.TextControl.Actions.Adapters;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>
  /// Exports a <c>TreeModelView</c> (if the data context contains one of these).
  /// </summary>
  [ShellComponent]
  internal class ExportTreeManager : IExportTreeManager
  {
    private readonly IEnumerable<IExportTreeProvider> myExportTreeProviders;

    public ExportTreeManager(Lifetime lifetime, InitActionSystemAdapter initActionSystemAdapter, IEnumerable<IExportTreeProvider> exportTreeProviders)
    {
      myExportTreeProviders = exportTreeProviders;

      IActionManager actionManager = initActionSystemAdapter.ActionManager;
      // The handler gets this instance directly, so it never needs the static component lookup.
      // The registration lasts as long as the lifetime.
      new TreeModelBrowserCopyActionHandler((IExportTreeManager) this).RegisterActionHandler(lifetime, actionManager); // Default Ctrl+C
    }

    public bool IsAvailable(IDataContext context, ExportTreeViewFormat exportFormat)
    {
      return myExportTreeProviders.Any(a => a.IsApplicable(context, exportFormat));
    }

    public void Export(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection)
    {
      var provider = myExportTreeProviders.FirstOrDefault(a => a.IsApplicable(context, exportFormat));
      if (provider == null)
        return;

      provider.Export(context, exportFormat, onlySelection);
    }

    public Action<IProgressIndicator, Stream> GetExporter(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection)
    {
      var provider = myExportTreeProviders.FirstOrDefault(a => a.IsApplicable(context, exportFormat));
      if (provider == null)
        return null;

      // The title and parent window from the provider are dropped here, and only the
      // stream-writing delegate is returned. Callers such as the copy handler therefore get no
      // dialog information.
      string title;
      IWin32Window uiParent;
      return provider.GetExporter(context, exportFormat, onlySelection, out title, out uiParent);
    }
  }
}
