/*
 * Supplies the test painting stack. Every font request gets the single monospace test font,
 * brushes and pens are both color-holding test brushes, and painters record artefacts instead of
 * drawing. It also reads fonts, brushes and whole painters back from text dumps.
 */
using System.Drawing;
using System.IO;
using JetBrains.TextControl;

namespace JetBrains.TextControl.Graphics
{
  public class TestEditorGraphics : IEditorGraphics
  {
    public TestEditorGraphics()
    {
    }

    public IEditorFont GetEditorFont(FontAttributes faceName)
    {
      return TestEditorMonospaceFont.INSTANCE;
    }

    public IEditorBrush GetBrush(Color color)
    {
      return new TestEditorBrush(color);
    }

    public IEditorPen GetPen(Color color)
    {
      return new TestEditorBrush(color);
    }

    public TestPainter ReadPainter(TextReader stream)
    {
      return new TestPainter(stream, this);
    }

    /// <summary>
    /// The graphics surface and the scrolling offset are not used; the returned painter starts with
    /// no artefacts.
    /// </summary>
    public IEditorPainter CreatePainter(System.Drawing.Graphics graphics, PointEx scrollingOffset)
    {
      return new TestPainter(this);
    }

    /// <summary>
    /// Only the word Fixed, which is what the monospace font writes, is accepted; any other word
    /// throws ParsingErrorException.
    /// </summary>
    internal ITestFont ReadFont(TextReader stream)
    {
      string name = TestPainter.ReadWord(stream);
      if ("Fixed".Equals(name))
        return TestEditorMonospaceFont.INSTANCE;
      throw new ParsingErrorException();
    }


    internal ITestBrush ReadBrush(TextReader stream)
    {
      return new TestEditorBrush(stream);
    }

    public void Dispose()
    {
    }
  }
}
