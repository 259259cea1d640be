using System;

namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// Text output of the IL formatter: lines with indentation and the IL offset they belong to.
  /// </summary>
  public interface IMetadataTextWriter
  {
    void WriteText(string text);
    void WriteNewLine();
    /// <summary>The IL offset the following text belongs to.</summary>
    void SetOffset(int offset);
    /// <summary>Indents the following lines one more level until the result is disposed.</summary>
    IDisposable Indent();
  }
}
