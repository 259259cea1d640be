using System;
using System.IO;
using System.Text;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  /// <summary>
  /// The text store under an IDE document: either the file on disk or the editor's text buffer. The
  /// document reads its text from it and pushes its own edits down into it.
  /// </summary>
  public interface IDocumentOperationsHandlerWhidbey
  {
    /// <summary>
    /// The whole text of the store and the encoding it was read with (null when the store does not know).
    /// </summary>
    string GetText(out Encoding encoding);

    int GetTextLength();

    void ReplaceText(TextRange range, string newText);

    bool ContainsReadOnlyRegions();

    void Dump(TextWriter to);

    /// <summary>
    /// True while edits made to the store have not yet reached the document.
    /// </summary>
    bool ContainsPendingChanges { get; }

    void ExecutePendingChanges();

    event Action PendingChangesExecuted;

    /// <summary>
    /// Marks changes of the store made by the add-in itself for as long as the result is not disposed, so
    /// the store's callbacks for them are not taken for outside edits.
    /// </summary>
    IDisposable ExpectChangeCallbackForOurActivity(TextRange? oldrange, TextRange? newrange);

    /// <summary>
    /// Brings the document's text in step with the store.
    /// </summary>
    void SynchronizeDocument();

    bool IsLoadCompleted { get; }

    string Moniker { get; }
  }
}
