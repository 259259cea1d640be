/*
 * Defines the text, XML and HTML export formats for tree views and a manager that checks
 * availability, exports directly, or returns a delegate writing into a stream with progress.
 */
using System;
using System.IO;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  public enum ExportTreeViewFormat
  {
    Text, Xml, Html
  }

  public interface IExportTreeManager
  {
    bool IsAvailable(IDataContext context, ExportTreeViewFormat exportFormat);
    void Export(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection);
    Action<IProgressIndicator, Stream> GetExporter(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection);
  }
}
