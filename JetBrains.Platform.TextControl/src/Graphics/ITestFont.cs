using System.IO;

namespace JetBrains.TextControl.Graphics
{
  /// <summary>
  /// Internal editor font that can write itself to a text writer.
  /// </summary>
  internal interface ITestFont : IEditorFont
  {
    void Write(TextWriter stream);
  }
}
