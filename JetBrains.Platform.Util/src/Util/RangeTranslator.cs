/*
 * Maps offsets and ranges between a source text and a result text, in both directions.
 * StartMapping and EndMapping set the overall source and result ranges, and MapTextToText with its
 * shorthand overloads appends source-to-result pairs. GetResultRange and GetSourceRange answer
 * queries by binary search over those pairs, which are never sorted, so they must be added in
 * increasing offset order. A query that touches a mapped piece takes that piece's whole
 * counterpart. Offsets lying between pieces keep their distance from the nearest preceding piece.
 * ShiftSource and ShiftResult move stored ranges in place.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// Utility class for mapping ranges between file contents before and after modification.
  /// Tries to keep the ranges "growing out" its content.
  /// </summary>
  public class RangeTranslator
  {
    #region Implementation

    /// <summary>
    /// A mutable pair of a source range and its result range. The fields are writable because
    /// ShiftSource and ShiftResult rewrite them in place, and Maps exposes these same objects.
    /// </summary>
    public class RangeMap
    {
      public TextRange SourceRange;
      public TextRange ResultRange;

      public RangeMap(TextRange sourceRange, TextRange resultRange)
      {
        SourceRange = sourceRange;
        ResultRange = resultRange;
      }
    }

    #endregion

    #region Fields

    /// <summary>
    /// Overall range of the source text, set by StartMapping. When pairs exist, queries reaching
    /// outside it return InvalidRange.
    /// </summary>
    private TextRange mySourceRange;
    /// <summary>
    /// Overall range of the result text, set by EndMapping.
    /// </summary>
    private TextRange myResultRange;
    /// <summary>
    /// Pairs in insertion order. The binary searches assume both their source ranges and their
    /// result ranges ascend through the list.
    /// </summary>
    private readonly List<RangeMap> myMaps = new List<RangeMap>();

    #endregion

    #region Properties

    public TextRange SourceRange { get { return mySourceRange; } }

    public TextRange ResultRange { get { return myResultRange; } }

    public IEnumerable<RangeMap> Maps { get { return myMaps; } }

    /// <summary>
    /// Both overall ranges must be valid; every query checks this before translating.
    /// </summary>
    public bool IsValid {
      get { return SourceRange.IsValid && ResultRange.IsValid; }
    }

    #endregion


    #region Public

    public void MapCharToChar(int source, int result)
    {
      MapTextToChar(source, 1, result);
    }

    public void MapTextToChar(
      int sourceOffset, int sourceLength, int resultOffset)
    {
      MapTextToText(sourceOffset, sourceLength, resultOffset, 1);
    }

    public void MapCharToText(int sourceOffset, int resultOffset, int resultLength)
    {
      MapTextToText(sourceOffset, 1, resultOffset, resultLength);
    }

    public void MapTextToText(int sourceOffset, int sourceLength, int resultOffset, int resultLength)
    {
      MapTextToText(
        TextRange.FromLength(sourceOffset, sourceLength),
        TextRange.FromLength(resultOffset, resultLength));
    }

    public void MapTextToText(TextRange source, TextRange result)
    {
      // Appended without sorting or overlap checks, so callers must add pairs from left to right.
      myMaps.Add(new RangeMap(source, result));
    }

    public TextRange GetResultRange(int sourceOffset)
    {
      // The offset is treated as a one-character range, so the answer is the result range that
      // this character maps to.
      return GetResultRange(TextRange.FromLength(sourceOffset, 1));
    }

    public TextRange GetResultRange(TextRange sourceRange)
    {
      // Without pairs the whole text is one rigid shift. With SourceRange starting at 10 and
      // ResultRange at 4, source [12,15) maps to [6,9). If the overall ranges are not both valid,
      // the input comes back unchanged.
      if (CollectionUtil.IsEmpty(myMaps))
      {
        if (!IsValid)
          return sourceRange;

        return sourceRange.Shift(ResultRange.StartOffset - SourceRange.StartOffset);
      }
      
      // With pairs present, an invalid range or one reaching outside SourceRange cannot be mapped.
      if (!sourceRange.IsValid || !IsValid || !SourceRange.Contains(sourceRange))
        return TextRange.InvalidRange;

      // Finds the pair whose source range contains the start character. A negative result is the
      // complement of the insertion point.
      var startOffset = BinarySearchUtil.BinarySearch(myMaps, rm => CompareRangeToStartOffset(rm.SourceRange, sourceRange.StartOffset));
      // Before the first pair, the overall shift between SourceRange and ResultRange is used
      // instead.
      if (startOffset < 0)
      {
        // No direct startOffset found: trying to prolongate the closest range in compatible fashion.
        startOffset = ~startOffset;
        if (startOffset > myMaps.Count)
        {
          var lastMap = myMaps[myMaps.Count - 1];
          var shifting = sourceRange.StartOffset - lastMap.SourceRange.EndOffset;
          startOffset = lastMap.ResultRange.EndOffset + shifting;
        }
        else if (startOffset > 0)
        {
          // The start lies in a gap after a pair, so the gap length is kept. A previous pair [5,8)
          // -> [20,22) and a start of 10 give 22 + (10 - 8) = 24.
          var previousMap = myMaps[startOffset - 1];
          var shifting = sourceRange.StartOffset - previousMap.SourceRange.EndOffset;
          startOffset = previousMap.ResultRange.EndOffset + shifting;
        }
        else
          startOffset = sourceRange.Shift(
            ResultRange.StartOffset - SourceRange.StartOffset).StartOffset;
      }
      else
        startOffset = myMaps[startOffset].ResultRange.StartOffset;

      // An empty range maps to an empty range at the translated start. A start matched inside a
      // pair snaps to that pair's result start.
      if (sourceRange.IsEmpty)
        return new TextRange(startOffset);

      // End offsets are exclusive, so this search matches a pair whose source range satisfies
      // start < end <= range end, and a matched end snaps to that pair's result end. A pair
      // [10,12) -> [30,35) and the query [11,12) give [30,35), so one character grows out to the
      // whole result piece.
      var endOffset = BinarySearchUtil.BinarySearch(myMaps, rm => CompareRangeToEndOffset(rm.SourceRange, sourceRange.EndOffset));
      if (endOffset < 0)
      {
        // No direct endOffset found: trying to prolongate the closest range in compatible fashion.
        endOffset = ~endOffset;
        if (endOffset > myMaps.Count)
        {
          var lastMap = myMaps[myMaps.Count - 1];
          var shifting = sourceRange.EndOffset - lastMap.SourceRange.EndOffset;
          endOffset = lastMap.ResultRange.EndOffset + shifting;
        }
        else if (endOffset > 0)
        {
          // An end in a gap after a pair keeps its distance from that pair's end, as for the start
          // above.
          var previousMap = myMaps[endOffset - 1];
          var shifting = sourceRange.EndOffset - previousMap.SourceRange.EndOffset;
          endOffset = previousMap.ResultRange.EndOffset + shifting;
        }
        else
          endOffset = sourceRange.Shift(
            ResultRange.StartOffset - SourceRange.StartOffset).EndOffset;
      }
      else
        endOffset = myMaps[endOffset].ResultRange.EndOffset;

      return new TextRange(startOffset, endOffset);
    }

    public TextRange GetSourceRange(int resultOffset)
    {
      return GetSourceRange(TextRange.FromLength(resultOffset, 1));
    }

    public TextRange GetSourceRange(TextRange resultRange)
    {
      // Mirrors GetResultRange with source and result swapped. Without pairs, the range is shifted
      // by the SourceRange start minus the ResultRange start.
      if (CollectionUtil.IsEmpty(myMaps))
      {
        if (!IsValid)
          return resultRange;

        return resultRange.Shift(SourceRange.StartOffset - ResultRange.StartOffset);
      }

      // An invalid range or one outside ResultRange yields InvalidRange.
      if (!resultRange.IsValid || !IsValid || !ResultRange.Contains(resultRange))
        return TextRange.InvalidRange;

      // Searches the pairs by their result ranges, so those must also ascend in list order.
      var startOffset = BinarySearchUtil.BinarySearch(myMaps, rm => CompareRangeToStartOffset(rm.ResultRange, resultRange.StartOffset));
      if (startOffset < 0)
      {
        // No direct startOffset found: trying to prolongate the closest range in compatible fashion.
        startOffset = ~startOffset;
        if (startOffset > myMaps.Count)
        {
          var lastMap = myMaps[myMaps.Count - 1];
          var shifting = resultRange.StartOffset - lastMap.ResultRange.EndOffset;
          startOffset = lastMap.SourceRange.EndOffset + shifting;
        }
        else if (startOffset > 0)
        {
          var previousMap = myMaps[startOffset - 1];
          var shifting = resultRange.StartOffset - previousMap.ResultRange.EndOffset;
          startOffset = previousMap.SourceRange.EndOffset + shifting;
        }
        else
          startOffset = resultRange.Shift(
            SourceRange.StartOffset - ResultRange.StartOffset).StartOffset;
      }
      else
        startOffset = myMaps[startOffset].SourceRange.StartOffset;

      // An empty result range maps to an empty source range at the translated start.
      if (resultRange.IsEmpty)
        return new TextRange(startOffset);

      var endOffset = BinarySearchUtil.BinarySearch(myMaps, rm => CompareRangeToEndOffset(rm.ResultRange, resultRange.EndOffset));
      if (endOffset < 0)
      {
        // No direct endOffset found: trying to prolongate the closest range in compatible fashion.
        endOffset = ~endOffset;
        if (endOffset > myMaps.Count)
        {
          var lastMap = myMaps[myMaps.Count - 1];
          var shifting = resultRange.EndOffset - lastMap.ResultRange.EndOffset;
          endOffset = lastMap.SourceRange.EndOffset + shifting;
        }
        else if (endOffset > 0)
        {
          var previousMap = myMaps[endOffset - 1];
          var shifting = resultRange.EndOffset - previousMap.ResultRange.EndOffset;
          endOffset = previousMap.SourceRange.EndOffset + shifting;
        }
        else
          endOffset = resultRange.Shift(
            SourceRange.StartOffset - ResultRange.StartOffset).EndOffset;
      }
      else
        endOffset = myMaps[endOffset].SourceRange.EndOffset;

      return new TextRange(startOffset, endOffset);
    }

    public void ShiftSource(int delta)
    {
      // The overall range and every pair move together, so queries on the shifted source offsets
      // return the same result ranges as before. The result side is left untouched.
      mySourceRange = mySourceRange.Shift(delta);
      foreach (var map in myMaps)
        map.SourceRange = map.SourceRange.Shift(delta);
    }

    public void ShiftResult(int delta)
    {
      // Moves only the result side: GetResultRange answers move by delta, and GetSourceRange now
      // expects the shifted result offsets.
      myResultRange = myResultRange.Shift(delta);
      foreach (var map in myMaps)
        map.ResultRange = map.ResultRange.Shift(delta);
    }

    public void StartMapping(int length)
    {
      StartMapping(TextRange.FromLength(length));
    }

    public void StartMapping(TextRange sourceRange)
    {
      // Sets only the source side. IsValid also needs a valid result range from EndMapping.
      mySourceRange = sourceRange;
    }

    public void EndMapping(int length)
    {
      EndMapping(TextRange.FromLength(length));
    }

    public void EndMapping(TextRange resultRange)
    {
      myResultRange = resultRange;
    }

    #endregion


    #region Local Helpers

    /// <returns>0 if the specified range contains the specified start offset, 1 if the offset lies before the range end, -1 otherwise.</returns>
    private static int CompareRangeToStartOffset(TextRange range, int offset)
    {
      // The start offset is tested as a character position inside the range, unlike the end test
      // below.
      if (range.ContainsCharIndex(offset))
        return 0;

      if (offset < range.EndOffset)
        return 1;

      return -1;
    }

    /// <returns>0 if the specified range contain the specified end offset, 1 if the offset left to the given offset, -1 otherwise.</returns>
    private static int CompareRangeToEndOffset(TextRange range, int offset)
    {
      // Example with the range [10,12): an end of 12 returns 0, an end of 10 returns 1 because the
      // query stops at or before the range start, and an end of 13 returns -1.
      if (range.StartOffset < offset && offset <= range.EndOffset)
        return 0;

      if (offset <= range.EndOffset)
        return 1;

      return -1;
    }

    #endregion
  }
}
