/*
 * Internal brush that also acts as a pen and can write itself to a text writer.
 */
using System.IO;

namespace JetBrains.TextControl.Graphics
{
  internal interface ITestBrush : IEditorBrush, IEditorPen
  {
    void Write(TextWriter stream);
  }
}
