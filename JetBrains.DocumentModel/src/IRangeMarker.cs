using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// A range of a document that follows its edits: an edit before it moves it, an edit inside it
  /// grows or shrinks it, an insertion at its end stays outside it (an insertion at the very
  /// position of an empty marker moves it). When an edit removes all of a non-empty marker's text
  /// the marker becomes invalid and stays so.
  /// </summary>
  public interface IRangeMarker
  {
    [NotNull] IDocument Document { get; }

    /// <summary>The current range; TextRange.InvalidRange once the marker is invalid.</summary>
    TextRange Range { get; }

    bool IsValid { get; }
  }
}
