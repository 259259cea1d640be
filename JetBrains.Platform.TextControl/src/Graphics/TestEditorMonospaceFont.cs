/*
 * Gives every character the same 3-by-4 cell, with ascent 3 and descent 1 adding up to the cell
 * height, so text layout in tests is easy to predict. All instances compare equal and share hash
 * code 0. The font writes itself as Fixed, the one word the graphics reader accepts.
 */
using System.IO;

namespace JetBrains.TextControl.Graphics
{
  internal class TestEditorMonospaceFont : ITestFont, IEditorFont
  {
    public static readonly TestEditorMonospaceFont INSTANCE = new TestEditorMonospaceFont();

    private TestEditorMonospaceFont()
    {
    }

    public Size GetCharacterSize(char c)
    {
      return new Size(new Width(3), new Height(4));
    }

    public Width GetCharacterWidth(char c)
    {
      return new Width(3);
    }

    public Height GetAscent()
    {
      return new Height(3);
    }

    public Height GetDescent()
    {
      return new Height(1);
    }

    public void Write(TextWriter stream)
    {
      stream.Write(ToString());
    }

    public override bool Equals(object obj)
    {
      return obj is TestEditorMonospaceFont;
    }

    public override int GetHashCode()
    {
      return 0;
    }

    public override string ToString()
    {
      return "Fixed";
    }
  }
}
