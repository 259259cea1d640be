/*
 * A per-format tree exporter that reports whether it applies to a data context and either exports
 * directly or hands back an exporter delegate with a title and parent window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;

namespace JetBrains.IDE.TreeBrowser
{
  public interface IExportTreeProvider
  {
    bool IsApplicable(IDataContext context, ExportTreeViewFormat exportFormat);
    bool Export(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection);

    /// <summary>
    /// The contract ties the outputs: a null exporter comes with a null title and a non-null
    /// exporter with a non-null title; uiParent is not covered and may be null either way.
    /// </summary>
    [ContractAnnotation("=>null,title:null;=>notnull,title:notnull")]
    [CanBeNull]
    Action<IProgressIndicator, Stream> GetExporter(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection, 
      [CanBeNull]out string title, [CanBeNull]out IWin32Window uiParent);
  }
}
