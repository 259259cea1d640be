using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// A text with lines: read by offset or by line and column, edited by insert, delete and replace
  /// under the shell's write lock. Each edit is announced by <see cref="BeforeDocumentChanged"/>,
  /// applied, stamped with a new <see cref="LastModificationStamp"/>, and then announced by
  /// <see cref="DocumentChanged"/>. Lines end with "\r\n", "\n" or "\r"; line lengths do not count
  /// the line break.
  /// </summary>
  public interface IDocument : IUserDataHolder
  {
    /// <summary>A name of the document for messages and logs (e.g. the file path).</summary>
    [NotNull] string Moniker { get; }

    /// <summary>The current text, read by offset.</summary>
    [NotNull] IBuffer Buffer { get; }

    [NotNull] string GetText();
    [NotNull] string GetText(TextRange fromRange);
    int GetTextLength();

    /// <summary>The range of the whole text: 0 to the text length.</summary>
    TextRange DocumentRange { get; }

    /// <summary>The stamp of the last edit; a new value from TimeStamp with each edit.</summary>
    int LastModificationStamp { get; }

    Int32<DocLine> GetLineCount();
    Int32<DocColumn> GetLineLength(Int32<DocLine> line);
    [NotNull] string GetLineText(Int32<DocLine> lineNumber);
    int GetLineStartOffset(Int32<DocLine> line);
    /// <summary>The offset where the line's break starts (the text length for the last line).</summary>
    int GetLineEndOffsetNoLineBreak(Int32<DocLine> line);
    DocumentCoords GetCoordsByOffset(int offset);
    int GetOffsetByCoords(DocumentCoords coords);

    void InsertText(int offset, [NotNull] string text, TextModificationSide modificationSide = TextModificationSide.NotSpecified);
    void DeleteText(TextRange fromRange, TextModificationSide modificationSide = TextModificationSide.NotSpecified);
    void ReplaceText(TextRange atRange, [NotNull] string text);

    /// <summary>
    /// Asks that the document may be modified (e.g. its file checked out); disposing the cookie
    /// ends the modification.
    /// </summary>
    [NotNull] ModificationCookie EnsureWritable();

    /// <summary>Whether some part of the text may not be edited.</summary>
    bool ContainsReadOnlyRegions();

    /// <summary>Forbids editing the range until the result is disposed.</summary>
    [NotNull] IDisposable MakeReadonly(TextRange range);

    [NotNull] IRangeMarker CreateRangeMarker(TextRange range);

    event EventHandler<EventArgs<DocumentChange>> BeforeDocumentChanged;
    event EventHandler<EventArgs<DocumentChange>> DocumentChanged;

    /// <summary>
    /// While <see cref="BeforeDocumentChanged"/> is being raised, hands the change to the given
    /// subscriber now if its turn has not come yet (it is then skipped in the rest of the round),
    /// so that it has seen the change before another subscriber acts on it. Does nothing otherwise.
    /// </summary>
    void DispatchPendingBeforeDocumentChanged([NotNull] EventHandler<EventArgs<DocumentChange>> handler);
  }
}
