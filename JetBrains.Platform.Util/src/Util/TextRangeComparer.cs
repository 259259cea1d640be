/*
 * Orders text ranges by start offset, then by end offset, with every invalid range after every
 * valid one.
 */
using System.Collections.Generic;

namespace JetBrains.Util
{
  public class TextRangeComparer : IComparer<TextRange>
  {
    public static readonly TextRangeComparer Default = new TextRangeComparer();

    #region Implementation of IComparer<TextRange>

    /// <summary>
    /// E.g. [2, 5) sorts before [2, 7), which sorts before [3, 4), and an invalid range comes last;
    /// two invalid ranges compare equal.
    /// </summary>
    public int Compare(TextRange x, TextRange y)
    {
      bool xValid = x.IsValid;
      bool yValid = y.IsValid;

      if (!xValid && !yValid)
        return 0;
      if (!xValid)
        return 1;
      if (!yValid)
        return -1;

      if (x.StartOffset == y.StartOffset)
      {
        if (x.EndOffset < y.EndOffset)
          return -1;
        if (x.EndOffset > y.EndOffset)
          return 1;
        return 0;
      }

      if (x.StartOffset < y.StartOffset)
        return -1;
      return 1;
    }

    #endregion
  }
}
