/*
 * Orders strings by splitting both into alternating runs of digits and non-digits and comparing
 * the runs pair by pair. Two digit runs are compared by numeric magnitude and any other pair by
 * String.CompareTo. The first pair that differs decides, and if every pair ties the string lengths
 * decide.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util
{
  public class AlphanumericComparer : IComparer<string>
  {
    #region Implementation of IComparer<string>
    public int Compare(string x, string y)
    {
      // A null on either side makes the pair compare as equal.
      if (x == null)
        return 0;

      if (y == null)
        return 0;

      int x1Length = x.Length;
      int y1Length = y.Length;

      int xPos = 0, yPos = 0;

      while (xPos < x1Length && yPos < y1Length)
      {
        char xChar = x[xPos];
        char yChar = y[yPos];

        // Each buffer is sized to the whole string, since one run can be that long.
        char[] xChars = new char[x1Length];
        int xCount = 0;
        char[] yChars = new char[y1Length];
        int yCount = 0;

        // Takes characters while their digit-or-not state matches the run's first character. The
        // run ends at a change of kind or at the end of the string.
        do
        {
          xChars[xCount++] = xChar;
          ++xPos;
          
          if (xPos >= x1Length)
            break;

          xChar = x[xPos];
        } while (Char.IsDigit(xChar) == Char.IsDigit(xChars[0]));

        do
        {
          yChars[yCount++] = yChar;
          ++yPos;
          
          if (yPos >= y1Length)
            break;

          yChar = y[yPos];
        } while (Char.IsDigit(yChar) == Char.IsDigit(yChars[0]));

        string xStr = new string(xChars);
        string yStr = new string(yChars);

        int result;
        // The numeric rule applies only when both runs are digits. A digit run against a letter
        // run falls back to string comparison.
        if (Char.IsDigit(xChars[0]) && Char.IsDigit(yChars[0]))
        {
            // Digit runs are compared by value: without leading zeros, a longer run is larger, else ordinal.
            string xValue = new string(xChars, 0, xCount).TrimStart('0');
            string yValue = new string(yChars, 0, yCount).TrimStart('0');
            // For example, "007" against "12" trims to "7" and "12", and length 1 is less than 2,
            // so the result is negative. All-zero runs both trim to empty and tie.
            result = xValue.Length != yValue.Length ? xValue.Length.CompareTo(yValue.Length) : String.CompareOrdinal(xValue, yValue);
        }
        else
        {
            result = xStr.CompareTo(yStr);
        }

        if (result != 0)
          return result;
      }

      // Reached when every compared pair tied, so the length difference decides, and equal lengths
      // give 0.
      return x1Length - y1Length;
    }
    #endregion
  }
}
