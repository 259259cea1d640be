using System;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.UI;
using JetBrains.Util;

namespace JetBrains.TextControl.Impl
{
  /// <summary>
  /// Describes the visual structure of the text control based on the document data and visual settings. Rows are indexed zero-based.
  /// </summary>
  public interface ITextControlDocumentModel : IDisposable
  {
    /// <summary>
    /// Number of visual rows; valid indexes for GetRow are from 0 to this count minus one.
    /// </summary>
    int GetRowCount ();

    IRow GetRow (int index);

    /// <summary>
    /// Model parts used for layout, painting and markup.
    /// </summary>
    IDocument Document { get; }

    ITextControlCanvas Canvas { get; }

    TextControlMarkup Markup { get; }
    IRowModel RowModel { get; }

    /// <summary>
    /// Registers a listener for document changes that affect layout.
    /// </summary>
    void AddDocumentModelChangeListener (IDocumentModelChangeListener listener);

    /// <summary>
    /// True when the caret may go past the end of a line.
    /// </summary>
    bool IsVirtualSpace { get; }
  }
}
