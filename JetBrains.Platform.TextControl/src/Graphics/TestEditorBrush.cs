/*
 * Stands in for both a brush and a pen in painting tests, holding one ARGB color that can be
 * written to a text dump and read back. Colors equal to the current default scheme's foreground or
 * background are written as the words FOREGROUND or BACKGROUND. Any other color is written as
 * COLOR followed by its alpha, red, green and blue values, which the reading constructor parses
 * back.
 */
using System.Drawing;
using System.IO;
using JetBrains.Application;
using JetBrains.TextControl;

namespace JetBrains.TextControl.Graphics
{
  internal class TestEditorBrush : ITestBrush, IEditorBrush, IEditorPen
  {
    private readonly Color myColor;

    public TestEditorBrush(Color brushType)
    {
      myColor = brushType;
    }

    /// <summary>
    /// Reads one word first. FOREGROUND or BACKGROUND take the color from the current default
    /// scheme; any other word, such as COLOR, must be followed by four integers. Example: "COLOR
    /// 255 0 128 0" gives alpha 255, red 0, green 128, blue 0.
    /// </summary>
    public TestEditorBrush(TextReader stream)
    {
      string type = TestPainter.ReadWord(stream);
      if ("FOREGROUND".Equals(type))
      {
        myColor = PlatformObsoleteStatics.Instance.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Attributes.Color;
      }
      else if ("BACKGROUND".Equals(type))
      {
        myColor = PlatformObsoleteStatics.Instance.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Attributes.BackgroundColor;
      }
      else
      {
        int a = TestPainter.ReadInt(stream);
        int red = TestPainter.ReadInt(stream);
        int green = TestPainter.ReadInt(stream);
        int blue = TestPainter.ReadInt(stream);
        myColor = Color.FromArgb(a, red, green, blue);
      }
    }

    /// <summary>
    /// Foreground is checked first, so if the scheme's foreground and background are the same color
    /// this prints FOREGROUND.
    /// </summary>
    public override string ToString()
    {
      if (myColor.Equals(PlatformObsoleteStatics.Instance.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Attributes.Color))
        return "FOREGROUND";
      if (myColor.Equals(PlatformObsoleteStatics.Instance.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Attributes.BackgroundColor))
        return "BACKGROUND";
      return myColor.ToString();
    }

    /// <summary>
    /// Every branch ends with a space, so the next token in the dump stays separate and the output
    /// is what the reading constructor accepts.
    /// </summary>
    public void Write(TextWriter stream)
    {
      if (myColor.Equals(PlatformObsoleteStatics.Instance.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Attributes.Color))
        stream.Write("FOREGROUND ");
      else if (myColor.Equals(PlatformObsoleteStatics.Instance.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Attributes.BackgroundColor))
        stream.Write("BACKGROUND ");
      else
      {
        stream.Write("COLOR ");
        stream.Write(myColor.A);
        stream.Write(' ');
        stream.Write(myColor.R);
        stream.Write(' ');
        stream.Write(myColor.G);
        stream.Write(' ');
        stream.Write(myColor.B);
        stream.Write(' ');
      }
    }

    /// <summary>
    /// Compares only the four ARGB components, so a named color and an unnamed color with the same
    /// values are equal here.
    /// </summary>
    public override bool Equals(object obj)
    {
      TestEditorBrush other = obj as TestEditorBrush;
      if (other == null)
        return false;
      return myColor.A == other.myColor.A &&
             myColor.R == other.myColor.R &&
             myColor.G == other.myColor.G &&
             myColor.B == other.myColor.B;
    }

    public override int GetHashCode()
    {
      return myColor.GetHashCode();
    }
  }
}
