using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel.impl
{
  /// <summary>
  /// The range markers of one document, moved with each of its edits. After updating them it puts
  /// the document's new modification stamp under <see cref="RangeMarkerTimeStampKey"/>, so a reader
  /// can tell whether the markers have caught up with the document. Markers are held weakly: one
  /// nobody holds any more is dropped.
  /// </summary>
  public class RangeMarkersManager
  {
    /// <summary>The document's modification stamp (a boxed int) up to which its markers are moved.</summary>
    public static readonly Key<object> RangeMarkerTimeStampKey = new Key<object>("RangeMarkerTimeStamp");

    [NotNull] private readonly IDocument myDocument;
    [NotNull] private readonly List<WeakReference> myMarkers = new List<WeakReference>();

    public RangeMarkersManager([NotNull] IDocument document)
    {
      if (document == null) throw new ArgumentNullException("document");
      myDocument = document;
    }

    [NotNull]
    public IRangeMarker CreateRangeMarker(TextRange range)
    {
      var marker = new RangeMarker(myDocument, range);
      myMarkers.Add(new WeakReference(marker));
      return marker;
    }

    public void OnDocumentChanged([NotNull] DocumentChange change)
    {
      myMarkers.RemoveAll(reference =>
      {
        var marker = (RangeMarker) reference.Target;
        return marker == null || !marker.Update(change);
      });
      myDocument.PutData(RangeMarkerTimeStampKey, (object) myDocument.LastModificationStamp);
    }

    private sealed class RangeMarker : IRangeMarker
    {
      [NotNull] private readonly IDocument myDocument;
      private TextRange myRange;

      public RangeMarker([NotNull] IDocument document, TextRange range)
      {
        myDocument = document;
        myRange = range;
      }

      public IDocument Document
      {
        get { return myDocument; }
      }

      public TextRange Range
      {
        get { return myRange; }
      }

      public bool IsValid
      {
        get { return myRange.IsValid; }
      }

      /// <summary>Moves the range with the edit; false when the edit removed all its text.</summary>
      public bool Update([NotNull] DocumentChange change)
      {
        int start = change.StartOffset;
        int end = start + change.OldLength;
        int delta = change.NewLength - change.OldLength;
        int oldStart = myRange.StartOffset;
        int oldEnd = myRange.EndOffset;

        if (oldEnd > oldStart && change.OldLength > 0 && start <= oldStart && oldEnd <= end)
        {
          myRange = TextRange.InvalidRange;
          return false;
        }

        // An empty marker at the start of the change stays before the new text (the text control's
        // caret and typing rest on it: a marker at 10 plus a three-character insert puts the caret at 13).
        if (oldStart == oldEnd && oldStart == start)
          return true;

        // Text removed from the marker's ends is left out; an insertion at its start moves it, one
        // at its end stays outside.
        int newStart = oldStart < start ? oldStart : oldStart >= end ? oldStart + delta : start + change.NewLength;
        int newEnd = oldEnd <= start && oldEnd > oldStart ? oldEnd : oldEnd >= end ? oldEnd + delta : start;
        myRange = newEnd < newStart ? new TextRange(newStart) : new TextRange(newStart, newEnd);
        return true;
      }

      public override string ToString()
      {
        return string.Format("RangeMarker {0} in {1}", myRange, myDocument.Moniker);
      }
    }
  }
}
