using System.Text;
using JetBrains.Util;

namespace JetBrains.Text {
  /// <summary>
  /// Read-only text with random access by offset.
  /// </summary>
  public interface IBuffer {
    int Length { get; }
    char this[int index] { get; }
    string GetText();
    string GetText(TextRange range);
    void AppendTextTo(StringBuilder builder, TextRange range);
    void CopyTo(int sourceIndex, char[] destinationArray, int destinationIndex, int length);
  }
}
