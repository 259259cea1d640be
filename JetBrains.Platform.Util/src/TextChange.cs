using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains
{
  /// <summary>
  /// Represents a change of absolute text.
  /// </summary>
  public class TextChange
  {
    public TextChange(TextRange range, string newText)
    {
      // Rejects invalid ranges up front; NewText is not checked and must be non-null for
      // LengthDelta.
      if (!range.IsValid) throw new ArgumentOutOfRangeException("range");

      Range = range;
      NewText = newText;
    }

    public TextRange Range { get; private set; }
    public string NewText { get; private set; }

    private int LengthDelta
    {
      get { return NewText.Length - Range.Length; }
    }

    private TextChange Shift(int offset)
    {
      return new TextChange(Range.Shift(offset), NewText);
    }

    public static void ApplyChanges(IEnumerable<TextChange> changes, Action<TextChange> makeChange)
    {
      // Ranges refer to the original text, so each change is shifted by the net growth of earlier
      // ones, e.g. replacing 2 chars with 5 shifts all later changes by +3.
      var delta = 0; // how many chars are inserted/deleted by earlier changes

      foreach (var change in GetSortedChanges(changes))
      {
        makeChange(change.Shift(delta));

        delta += change.LengthDelta;
      }
    }

    public static int TranslateOffset(IEnumerable<TextChange> changes, int offset)
    {
      foreach (var change in GetSortedChanges(changes))
      {
        // Changes starting exactly at the offset still move it, so an insertion at the offset
        // pushes it right.
        if (change.Range.StartOffset > offset) break;

        offset += change.LengthDelta;
      }

      return offset;
    }

    /// <summary>
    /// Changes are required to be sorted for some operations, specifically
    /// for <see cref="ApplyChanges"/> and <see cref="TranslateOffset"/>, for which
    /// they are sorted in this method.
    /// </summary>
    static List<TextChange> GetSortedChanges(IEnumerable<TextChange> changes)
    {
      var originalChanges = new List<TextChange>(changes);
      var sortedChanges = new List<TextChange>(originalChanges);

      sortedChanges.Sort((x, y) =>
        {
          var offsets = x.Range.StartOffset.CompareTo(y.Range.StartOffset);
          // IndexOf keeps equal starts in input order, since List.Sort is not stable; it scans the
          // list on each tie.
          return offsets != 0 ? offsets : originalChanges.IndexOf(x).CompareTo(originalChanges.IndexOf(y));
        });

      return sortedChanges;
    }
  }
}
