/*
 * Exposes a fixed string through IBuffer, with each member forwarding to the matching string
 * operation, so any range or index outside the string makes that string call throw.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Text {
  public class StringBuffer : IBuffer {
    [NotNull] private readonly string myString;

    public StringBuffer([NotNull] string @string) {
      myString = @string;
    }

    #region IBuffer implementation

    public int Length {
      get { return myString.Length; }
    }

    public string GetText() {
      return myString;
    }

    public string GetText(TextRange range) {
      // Substring takes a start and a length, so the range start 2, length 3 over "abcdef" yields
      // "cde".
      return myString.Substring(range.StartOffset, range.Length);
    }

    public void AppendTextTo(StringBuilder builder, TextRange range) {
      // Appends the range directly from the string without building an intermediate substring.
      builder.Append(myString, range.StartOffset, range.Length);
    }

    public char this[int index] {
      get { return myString[index]; }
    }

    public void CopyTo(int sourceIndex, char[] destinationArray, int destinationIndex, int length) {
      myString.CopyTo(sourceIndex, destinationArray, destinationIndex, length);
    }

    #endregion
  }
}
