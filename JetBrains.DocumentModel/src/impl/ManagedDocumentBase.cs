/*
 * Keeps a document's whole text as one string, with a string buffer over it and a table of the
 * offsets where lines start, and answers line, column and offset queries from them.
 * ReplaceTextInModel builds the new string and hands it to SetText, which replaces the string and
 * the buffer and rebuilds the line table together, so the three always agree. Offset-to-line
 * lookups binary-search the line table, and a line's end is found by stepping back from the next
 * line's start over its break. Read-only ranges are a plain list: MakeReadonly adds to it, the
 * disposable it returns removes from it, and IsReadonly tests edit ranges against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.DocumentModel.impl
{
  /// <summary>
  /// A document that keeps its text in memory, with the start offset of each line. Line breaks are
  /// "\r\n", "\n" and "\r"; columns count characters from the line start.
  /// </summary>
  public abstract class ManagedDocumentBase : DocumentBase
  {
    /// <summary>
    /// Only stored and exposed through the property; this class reads no transaction from it.
    /// </summary>
    [NotNull] private readonly DocumentTransactionManager myDocumentTransactionManager;
    /// <summary>
    /// Replaced as a whole by each SetText call, together with myBuffer and myLineStarts.
    /// </summary>
    [NotNull] private string myText;
    [NotNull] private IBuffer myBuffer;
    // Offsets at which the lines start; the first is 0.
    [NotNull] private readonly List<int> myLineStarts = new List<int>();
    /// <summary>
    /// May hold equal ranges more than once; each MakeReadonly call adds one entry.
    /// </summary>
    [NotNull] private readonly List<TextRange> myReadonlyRanges = new List<TextRange>();

    protected ManagedDocumentBase(
      [NotNull] DocumentTransactionManager documentTransactionManager, [NotNull] string text,
      [CanBeNull] Func<IDocument, ModificationCookie> ensureWritableHandler, [NotNull] IShellLocks locks,
      [NotNull] DocumentChangeManager documentChangeManager)
      : base(ensureWritableHandler, locks, documentChangeManager)
    {
      if (documentTransactionManager == null) throw new ArgumentNullException("documentTransactionManager");
      if (text == null) throw new ArgumentNullException("text");
      myDocumentTransactionManager = documentTransactionManager;
      // Fills myText, myBuffer and the line table, which every query reads; an empty text still
      // gets one line starting at 0.
      SetText(text);
    }

    /// <summary>The encoding of the file the text was read from; null while not known.</summary>
    [CanBeNull]
    public Encoding Encoding { get; set; }

    [NotNull]
    public DocumentTransactionManager DocumentTransactionManager
    {
      get { return myDocumentTransactionManager; }
    }

    private void SetText([NotNull] string text)
    {
      myText = text;
      myBuffer = new StringBuffer(text);
      myLineStarts.Clear();
      myLineStarts.Add(0);
      for (int i = 0; i < text.Length; i++)
      {
        char c = text[i];
        // A "\r\n" pair counts as one break: for "a\r\nb" the loop meets '\r' at 1, moves i to 2
        // to skip the '\n', and adds 3, giving starts [0, 3]; a lone '\r' or '\n' adds the offset
        // right after it.
        if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
          i++;
        if (c == '\r' || c == '\n')
          myLineStarts.Add(i + 1);
      }
    }

    protected override void ReplaceTextInModel(int startOffset, int oldLength, string newText)
    {
      // Cuts oldLength characters out at startOffset and puts newText in their place, then
      // recomputes every line start, so each edit costs time in proportion to the whole text:
      // "hello world" with (6, 5, "there") becomes "hello there".
      SetText(myText.Substring(0, startOffset) + newText + myText.Substring(startOffset + oldLength));
    }

    public override IBuffer Buffer
    {
      get { return myBuffer; }
    }

    public override string GetText()
    {
      return myText;
    }

    public override string GetText(TextRange fromRange)
    {
      return myText.Substring(fromRange.StartOffset, fromRange.Length);
    }

    public override int GetTextLength()
    {
      return myText.Length;
    }

    public override Int32<DocLine> GetLineCount()
    {
      // A text ending in a break has an empty last line: "a\n" gives starts [0, 2], so two lines.
      return (Int32<DocLine>) myLineStarts.Count;
    }

    private void CheckLine(Int32<DocLine> line)
    {
      if ((int) line < 0 || (int) line >= myLineStarts.Count)
        throw new ArgumentOutOfRangeException("line", string.Format("The line {0} is outside the document {1} of {2} lines.", line, Moniker, myLineStarts.Count));
    }

    /// <summary>The offset where the line's break starts (or the text ends).</summary>
    private int GetLineEndOffset(int line)
    {
      // The last line has no break after it, so it ends at the end of the text.
      if (line + 1 >= myLineStarts.Count)
        return myText.Length;
      int end = myLineStarts[line + 1] - 1;
      // end is the line's last break character; a "\r\n" pair steps back once more so neither
      // character counts. The end > start test keeps a line made only of "\n" from reading the
      // character before it.
      if (myText[end] == '\n' && end > myLineStarts[line] && myText[end - 1] == '\r')
        end--;
      return end;
    }

    public override int GetLineStartOffset(Int32<DocLine> line)
    {
      CheckLine(line);
      return myLineStarts[(int) line];
    }

    public override int GetLineEndOffsetNoLineBreak(Int32<DocLine> line)
    {
      CheckLine(line);
      return GetLineEndOffset((int) line);
    }

    public override Int32<DocColumn> GetLineLength(Int32<DocLine> line)
    {
      CheckLine(line);
      return (Int32<DocColumn>) (GetLineEndOffset((int) line) - myLineStarts[(int) line]);
    }

    public override string GetLineText(Int32<DocLine> lineNumber)
    {
      CheckLine(lineNumber);
      int start = myLineStarts[(int) lineNumber];
      return myText.Substring(start, GetLineEndOffset((int) lineNumber) - start);
    }

    public override DocumentCoords GetCoordsByOffset(int offset)
    {
      if (offset < 0 || offset > myText.Length)
        throw new ArgumentOutOfRangeException("offset", string.Format("The offset {0} is outside the document {1} of length {2}.", offset, Moniker, myText.Length));
      int line = myLineStarts.BinarySearch(offset);
      if (line < 0)
        line = ~line - 1;
      return new DocumentCoords((Int32<DocLine>) line, (Int32<DocColumn>) (offset - myLineStarts[line]));
    }

    public override int GetOffsetByCoords(DocumentCoords coords)
    {
      CheckLine(coords.Line);
      int start = myLineStarts[(int) coords.Line];
      // The column may reach the line end, just before its break, but not go into the break or the
      // next line.
      if ((int) coords.Column < 0 || start + (int) coords.Column > GetLineEndOffset((int) coords.Line))
        throw new ArgumentOutOfRangeException("coords", string.Format("The column {0} is outside the line {1} of {2}.", coords.Column, coords.Line, Moniker));
      return start + (int) coords.Column;
    }

    public override bool ContainsReadOnlyRegions()
    {
      return myReadonlyRanges.Count > 0;
    }

    public override IDisposable MakeReadonly(TextRange range)
    {
      myReadonlyRanges.Add(range);
      // Disposing removes one entry equal to the range, so two equal ranges need two disposals
      // before the text is writable again.
      return Disposable.CreateAction(() => myReadonlyRanges.Remove(range));
    }

    protected override bool IsReadonly(TextRange range)
    {
      foreach (var readonlyRange in myReadonlyRanges)
      {
        // An edit touches a read-only range when it removes some of its text or inserts inside it.
        if (range.StartOffset < readonlyRange.EndOffset && readonlyRange.StartOffset < range.EndOffset)
          return true;
        // With read-only [5, 10), an insertion at 5 or at 10 passes and one at 7 is refused, while
        // deleting [8, 12) is refused because it shares characters with the range.
        if (range.IsEmpty && readonlyRange.StartOffset < range.StartOffset && range.StartOffset < readonlyRange.EndOffset)
          return true;
      }
      return false;
    }

    public virtual void Dump([NotNull] TextWriter to)
    {
      // Writes a single summary line with the moniker, the character and line counts and the
      // modification stamp, and none of the text.
      to.WriteLine("Document {0}: {1} chars, {2} lines, stamp {3}", Moniker, myText.Length, myLineStarts.Count, LastModificationStamp);
    }
  }
}
