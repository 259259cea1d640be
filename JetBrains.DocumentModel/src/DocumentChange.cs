using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// One edit of a document: the text of length <see cref="OldLength"/> at <see cref="StartOffset"/>
  /// is replaced by <see cref="NewText"/>. The old modification stamp is the document's stamp
  /// the edit was made against. The document raises it wrapped in EventArgs&lt;DocumentChange&gt;
  /// before and after applying it, and hands it to the change manager as the document's change.
  /// </summary>
  public class DocumentChange
  {
    [NotNull] private readonly IDocument myDocument;
    private readonly int myStartOffset;
    private readonly int myOldLength;
    [NotNull] private readonly string myNewText;
    private readonly int myOldModificationStamp;

    public DocumentChange([NotNull] IDocument document, int startOffset, int oldLength, [NotNull] string newText, int oldModificationStamp)
      : this(document, startOffset, oldLength, newText, oldModificationStamp, TextModificationSide.NotSpecified)
    {
    }

    public DocumentChange([NotNull] IDocument document, int startOffset, int oldLength, [NotNull] string newText, int oldModificationStamp, TextModificationSide modificationSide)
    {
      if (document == null) throw new ArgumentNullException("document");
      if (newText == null) throw new ArgumentNullException("newText");
      myDocument = document;
      myStartOffset = startOffset;
      myOldLength = oldLength;
      myNewText = newText;
      myOldModificationStamp = oldModificationStamp;
    }

    [NotNull]
    public IDocument Document
    {
      get { return myDocument; }
    }

    public int StartOffset
    {
      get { return myStartOffset; }
    }

    public int OldLength
    {
      get { return myOldLength; }
    }

    public int NewLength
    {
      get { return myNewText.Length; }
    }

    [NotNull]
    public string NewText
    {
      get { return myNewText; }
    }

    /// <summary>The replaced range, in the coordinates before the change.</summary>
    public TextRange OldExtent
    {
      get { return TextRange.FromLength(myStartOffset, myOldLength); }
    }

    /// <summary>The inserted text's range, in the coordinates after the change.</summary>
    public TextRange NewExtent
    {
      get { return TextRange.FromLength(myStartOffset, NewLength); }
    }

    public override string ToString()
    {
      return string.Format("DocumentChange({0}: {1} -> {2} chars, stamp {3})", myDocument.Moniker, OldExtent, NewLength, myOldModificationStamp);
    }
  }
}
