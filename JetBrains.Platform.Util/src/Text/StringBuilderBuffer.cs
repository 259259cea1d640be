/*
 * Wraps a live StringBuilder as an IBuffer, so edits made to the builder later show through every
 * member; ranged reads pass the TextRange to a ToString overload of the builder.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Text {
  /// <summary>
  /// Exposes the contents of a <see cref="StringBuilder"/> object as a text buffer.
  /// </summary>
  public class StringBuilderBuffer : IBuffer {
    [NotNull] private readonly StringBuilder myString;

    public StringBuilderBuffer([NotNull] StringBuilder @string) {
      myString = @string;
    }

    #region IBuffer implementation

    public int Length {
      get { return myString.Length; }
    }

    public string GetText() {
      // Each call builds a new string from the builder's current contents.
      return myString.ToString();
    }

    public string GetText(TextRange range) {
      return myString.ToString(range);
    }

    public void AppendTextTo(StringBuilder builder, TextRange range) {
      // Unlike the string-backed buffer, this builds a temporary string for the range before
      // appending it.
      builder.Append(myString.ToString(range));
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
