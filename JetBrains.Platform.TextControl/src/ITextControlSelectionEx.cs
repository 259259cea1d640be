/*
 * Helpers over a selection held as a list of TextControlPosRange items in Ranges.Value, one per
 * caret in multi-caret mode. A range whose start equals its end is an empty caret range, not
 * selected text. Methods that read one range take the first or last list entry. Methods that build
 * a document range normalize it, or compare both ends, because a range's start can lie after its
 * end.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using System.Collections.Generic;

namespace JetBrains.TextControl
{
  public static class ITextControlSelectionEx
  {
    /// <summary>
    /// Determines if there are anything selected in the text control. Works for multi-caret mode.
    /// </summary>
    /// <param name="thіs">The selection for checking.</param>
    public static bool HasSelection([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      // Empty caret ranges are ignored, so several carets with nothing selected still give false.
      return thіs.Ranges.Value.Any(range => !range.Start.Equals(range.End));
    }

    public static void SetRange([NotNull] this ITextControlSelection thіs, TextRange range)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // Replaces every existing range, and with it every extra caret, with this single document
      // range.
      thіs.SetRanges(new[] { TextControlPosRange.FromDocRange(thіs.TextControl, range) });
    }

    [Obsolete("Undefined semantic. Do not use. Replace with other methods when seen (IsDisjoint, UnionOfDocRanges, OneDocRangeWithCaret).")]
    public static TextRange RandomRange([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      return thіs.OneDocRangeWithCaret();
    }

    public static bool IsDisjoint([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      return thіs.Ranges.Value.HasMultiple();
    }

    public static TextRange UnionOfDocRanges([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // Both extremes start at the opposite integer limit, so the first range's offsets always
      // replace them.
      var minStart = Int32.MaxValue;
      var maxEnd = Int32.MinValue;

      var list = thіs.Ranges.Value;
      // With no ranges there is no union, and the caller gets TextRange.InvalidRange.
      if (list.Count == 0)
        return TextRange.InvalidRange;

      foreach (TextControlPosRange range in list)
      {
        int start = range.Start.ToDocOffset();
        int end = range.End.ToDocOffset();
        // Both ends feed both minStart and maxEnd, because a range can be reversed. For example,
        // ranges (10,4) and (20,25) give minStart 4 and maxEnd 25. Any gap between ranges is
        // included in the result.
        minStart = start < minStart ? start : minStart;
        minStart = end < minStart ? end : minStart;
        maxEnd = start > maxEnd ? start : maxEnd;
        maxEnd = end > maxEnd ? end : maxEnd;
      }
      return new TextRange(minStart, maxEnd);
    }

    public static TextRange OneDocRangeWithCaret([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // Takes the last range in the list and normalizes it. LINQ Last throws
      // InvalidOperationException when the list is empty.
      return thіs.Ranges.Value.Last().ToDocRangeNormalized();
    }

    [NotNull]
    public static ITextControlPos GetActivePoint([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // The End of the last range. It is not normalized, so for a reversed range it can be the
      // lower offset.
      return thіs.Ranges.Value.Last().End;
    }

    [NotNull]
    public static ITextControlPos GetAnchorPoint([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // The Start of the first range, which need not belong to the same range as GetActivePoint.
      return thіs.Ranges.Value.First().Start;
    }

    /// <summary>
    /// Returns the texts of all selected ranges, ordered by their start offset
    /// </summary>
    /// <returns>Selected strings or an empty list if there is no selection</returns>
    public static IList<string> GetSelectedText([NotNull] this ITextControlSelection thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (!thіs.HasSelection())
        return EmptyArray<string>.Instance;

      // Each range is normalized before ordering, so reversed ranges sort by their lower offset.
      // Empty ranges are not filtered out once any range is non-empty, so they still get an entry
      // in the list.
      return thіs.Ranges.Value.Select(range => range.ToDocRangeNormalized()).OrderBy(range => range.StartOffset).Select(range => thіs.TextControl.Document.GetText(range)).ToList();
    }
  }
}
