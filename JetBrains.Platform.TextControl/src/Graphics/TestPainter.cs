/*
 * Records painting calls as artefacts instead of drawing them: characters, filled rectangles,
 * frames and effect lines, each with a location and a timestamp from a counter that rises with
 * every paint call. The same artefact list can also be parsed from a text dump and written back
 * out. In a dump, each entry is x, y, width, height and timestamp, followed by a tag letter and
 * its data. AssertEqual treats this painter as the expected picture and another as the actual one,
 * comparing the artefacts that cover each point in paint order.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using JetBrains.TextControl;
using JetBrains.TextControl.Markup;
using JetBrains.Util;

namespace JetBrains.TextControl.Graphics
{
  public class TestPainter : IEditorPainter
  {
    /// <summary>
    /// Holds GraphicArtefact objects; the parsing constructor and ToString re-sort it in place with
    /// GraphicArtefactComparer.
    /// </summary>
    private readonly ArrayList myContents = new ArrayList();
    private readonly TestEditorGraphics myEditorGraphics;
    /// <summary>
    /// Next timestamp to hand out. It starts at 0 and only grows, so at a shared point later paint
    /// calls sort after earlier ones.
    /// </summary>
    private int myTime;

    public TestPainter(TestEditorGraphics editorGraphics)
    {
      myEditorGraphics = editorGraphics;
    }

    /// <summary>
    /// Parses entries until the end of input. Example: "0 7 3 4 0 Ca Fixed FOREGROUND" gives a
    /// 3-by-4 rectangle at (0,7) with timestamp 0, tag C, character a, the test font and the
    /// foreground brush. The character follows its tag with no space, because Character reads the
    /// very next character. An unknown tag throws ParsingErrorException.
    /// </summary>
    public TestPainter(TextReader stream, TestEditorGraphics graphics)
    {
      myEditorGraphics = graphics;
      // Peek returns -1 at the end of input. Whitespace is skipped after each entry, so trailing
      // blanks or line breaks do not start another entry.
      while (stream.Peek() > -1)
      {
        Rect rect;
        int time = ReadTimedRect(stream, out rect);
        SkipWhitespace(stream);
        int tag = stream.Read();
        switch (tag)
        {
        case 'C':
          Character c = new Character(rect, time, stream, myEditorGraphics);
          myContents.Add(c);
          break;
        case 'R':
          Rectangle r = new Rectangle(rect, time, stream, myEditorGraphics);
          myContents.Add(r);
          break;
        case 'F':
          Frame f = new Frame(rect, time, stream, myEditorGraphics);
          myContents.Add(f);
          break;
        case 'L':
          Line l = new Line(rect, time, stream, graphics);
          myContents.Add(l);
          break;
        default:
          throw new ParsingErrorException();
        }
        SkipWhitespace(stream);
      }
      myContents.Sort(GraphicArtefactComparer.INSTANCE);
    }

    private static int ReadTimedRect(TextReader stream, out Rect rect)
    {
      int x = ReadInt(stream);
      int y = ReadInt(stream);
      int width = ReadInt(stream);
      int height = ReadInt(stream);
      int time = ReadInt(stream);
      rect = new Rect(new X(x), new Y(y), new Width(width), new Height(height));
      return time;
    }

    /// <summary>
    /// Reads an unsigned decimal number and stops before the first non-digit without consuming it.
    /// If no digit follows the whitespace, it returns 0. Example: " 42x" returns 42 and leaves x
    /// unread.
    /// </summary>
    public static int ReadInt(TextReader stream)
    {
      int ch;
      int result = 0;
      SkipWhitespace(stream);
      while (true)
      {
        ch = stream.Peek();
        if (ch < '0' || ch > '9')
          return result;
        result = result * 10 + ch - '0';
        stream.Read();
      }
    }

    /// <summary>
    /// Spaces, tabs and both line-break characters count as whitespace; -1 at the end of input does
    /// not, so the loop stops there.
    /// </summary>
    public static void SkipWhitespace(TextReader stream)
    {
      while (true)
      {
        int ch = stream.Peek();
        if (!IsWhitespace(ch))
          return;
        stream.Read();
      }
    }

    private static bool IsWhitespace(int ch)
    {
      return ch == ' ' || ch == '\t' || ch == '\n' || ch == '\r';
    }

    /// <summary>
    /// Collects characters up to the next whitespace or the end of input; returns an empty string
    /// if only whitespace remains.
    /// </summary>
    public static string ReadWord(TextReader stream)
    {
      StringBuilder result = new StringBuilder();
      SkipWhitespace(stream);
      while (true)
      {
        int ch = stream.Peek();
        if (IsWhitespace(ch) || ch == -1)
          return result.ToString();
        stream.Read();
        result.Append((char)ch, 1);
      }
    }

    /// <summary>
    /// y is the baseline, so the character's box starts ascent units above it. With the test font
    /// and baseline 10, the box has top 7 and height 4.
    /// </summary>
    public void PutChar(X x, Y y, IEditorFont font, IEditorBrush brush, char c)
    {
      Rect rect = new Rect(new PointEx(x, y - font.GetAscent()), font.GetCharacterSize(c));
      Paint(new Character(rect, c, font, brush));
    }

    /// <summary>
    /// Draws from buffer[startOffset] up to but not including buffer[endOffset], advancing x by
    /// each character's width. With the test font, "ab" at x 0 puts a at 0 and b at 3.
    /// </summary>
    public void PutChars(X x, Y y, IEditorFont font, IEditorBrush brush, char[] buffer, int startOffset, int endOffset)
    {
      for (int c = startOffset; c < endOffset; c++)
      {
        char character = buffer[c];
        Width width = font.GetCharacterSize(character).Width;
        PutChar(x, y, font, brush, character);
        x += width;
      }
    }

    /// <summary>
    /// FillRect, PutRect and PutLine cast their brush or pen to ITestBrush, so it must come from
    /// the test graphics.
    /// </summary>
    public void FillRect(Rect rect, IEditorBrush brush)
    {
      Paint(new Rectangle(rect, (ITestBrush)brush));
    }

    public void PutRect(Rect rect, IEditorPen pen)
    {
      Paint(new Frame(rect, (ITestBrush)pen));
    }

    /// <summary>
    /// A NONE effect records nothing. Any other effect is recorded as a zero-height rectangle on
    /// the baseline, running from left to right.
    /// </summary>
    public void PutLine(Y baseline, X left, X right, EffectType effectType, IEditorPen brush)
    {
      if (effectType == EffectType.NONE) return;
      Paint(new Line(new Rect(left, baseline, right - left, Height.ZERO), (ITestBrush)brush, effectType));
    }

    /// <summary>
    /// Stamping before adding keeps timestamps in call order: the first paint gets 0 and the next
    /// gets 1.
    /// </summary>
    private void Paint(GraphicArtefact artefact)
    {
      artefact.Timestamp = myTime++;
      myContents.Add(artefact);
    }

    public IEditorGraphics Graphics
    {
      get { return myEditorGraphics; }
    }

    /// <summary>
    /// Sorts myContents in place before listing one artefact per line, which also changes the order
    /// that Write later uses.
    /// </summary>
    public override string ToString()
    {
      myContents.Sort(GraphicArtefactComparer.INSTANCE);
      StringBuilder sb = new StringBuilder();
      foreach (GraphicArtefact graphicArtefact in myContents)
      {
        sb.Append(graphicArtefact.ToString());
        sb.Append("\r\n");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Writes the artefacts in the current list order and adds nothing between entries itself; each
    /// artefact writes its own text.
    /// </summary>
    public void Write(TextWriter writer)
    {
      foreach (GraphicArtefact graphicArtefact in myContents)
      {
        graphicArtefact.Write(writer);
      }
    }

    /// <summary>
    /// Walks every integer point from Left and Top up to but not including Right and Bottom. At
    /// each point, both lists of covering artefacts must have the same length, and each pair, taken
    /// in timestamp order, must match by EqualsOverPoint. When the lengths differ, both lists are
    /// printed to the console before the short failure message.
    /// </summary>
    public void AssertEqual(TestPainter other, Rect bounds)
    {
      Height dy = new Height(1);
      Width dx = new Width(1);
      for (Y y = bounds.Top; y < bounds.Bottom; y += dy)
        for (X x = bounds.Left; x < bounds.Right; x += dx)
        {
          GraphicArtefact[] expectedArtefacts = FindArtefactsOver(x, y);
          GraphicArtefact[] actualArtefacts = other.FindArtefactsOver(x, y);
          if (expectedArtefacts.Length != actualArtefacts.Length)
          {
            string message = "Painting @" + x + "," + y + ": expected " + expectedArtefacts.Length + " but was " + actualArtefacts.Length + " artefacts\r\n";

            StringBuilder messageBufferTempHack = new StringBuilder(message);
            messageBufferTempHack.Append("Expected:");
            foreach (GraphicArtefact expectedArtefact in expectedArtefacts)
            {
              messageBufferTempHack.Append(expectedArtefact.ToString());
              messageBufferTempHack.Append(" ");
            }
            messageBufferTempHack.Append("\r\n");
            messageBufferTempHack.Append("Was:");
            foreach (GraphicArtefact actualArtefact in actualArtefacts)
            {
              messageBufferTempHack.Append(actualArtefact.ToString());
              messageBufferTempHack.Append(" ");
            }

            Console.WriteLine(messageBufferTempHack);
            Logger.Fail(message);
          }
          for (int i = 0; i < expectedArtefacts.Length; i++)
          {
            GraphicArtefact expected = expectedArtefacts[i];
            GraphicArtefact actual = actualArtefacts[i];
            if (!expected.EqualsOverPoint(actual))
            {
              Logger.Fail("Painting @ " + x + "," + y + "[" + i + "]: expected " + expected + ", found " + actual);
            }
          }
        }
    }

    private class Character : GraphicArtefact
    {
      private readonly ITestBrush myBrush;
      private readonly ITestFont myFont;
      private readonly char myC;

      public Character(Rect location, char c, IEditorFont font, IEditorBrush brush) : base(location)
      {
        myC = c;
        myFont = (ITestFont)font;
        myBrush = (ITestBrush)brush;
      }

      /// <summary>
      /// Reads the character immediately after the tag, then skips whitespace and reads the font
      /// word and the brush. End of input where the character should be throws
      /// ParsingErrorException.
      /// </summary>
      public Character(Rect location, int time, TextReader stream, TestEditorGraphics graphics) : base(location)
      {
        Timestamp = time;
        int c = stream.Read();
        if (c == -1)
          throw new ParsingErrorException();
        myC = (char)c;
        SkipWhitespace(stream);
        myFont = graphics.ReadFont(stream);
        myBrush = graphics.ReadBrush(stream);
      }

      /// <summary>
      /// True only if the base comparison holds and the character, font and brush all match.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (!base.Equals(obj))
          return false;
        Character other = obj as Character;
        return
          (other != null) &&
          (myC == other.myC) &&
          (myFont.Equals(other.myFont)) &&
          (myBrush.Equals(other.myBrush));
      }

      public override int GetHashCode()
      {
        int result = base.GetHashCode();
        result = result * 29 + myC;
        result = result * 29 + myFont.GetHashCode();
        result = result * 29 + myBrush.GetHashCode();
        return result;
      }

      protected override void WriteImpl(TextWriter writer)
      {
        writer.Write('C'); //Character
        writer.Write(myC);
        writer.Write(' ');
        myFont.Write(writer);
        writer.Write(' ');
        myBrush.Write(writer);
      }

      public override string ToString()
      {
        return base.ToString() + ": char " + myC + " in " + myBrush + " with " + myFont;
      }
    }


    private class Rectangle : GraphicArtefact
    {
      private readonly ITestBrush myBrush;

      public Rectangle(Rect location, ITestBrush brush) : base(location)
      {
        myBrush = brush;
      }

      public Rectangle(Rect location, int time, TextReader stream, TestEditorGraphics graphics) : base(location)
      {
        Timestamp = time;
        myBrush = graphics.ReadBrush(stream);
      }

      public override bool Equals(object obj)
      {
        if (!base.Equals(obj))
          return false;
        Rectangle other = obj as Rectangle;
        if (other == null)
          return false;
        return myBrush.Equals(other.myBrush);
      }

      public override int GetHashCode()
      {
        return 29 * base.GetHashCode() + myBrush.GetHashCode();
      }

      /// <summary>
      /// Ignores location, since AssertEqual only calls this for artefacts that both cover the same
      /// point; only the type and the brush decide.
      /// </summary>
      public override bool EqualsOverPoint(GraphicArtefact artefact)
      {
        Rectangle other = artefact as Rectangle;
        return other != null && myBrush.Equals(other.myBrush);
      }

      protected override void WriteImpl(TextWriter writer)
      {
        writer.Write('R');
        writer.Write(' ');
        myBrush.Write(writer);
      }

      public override string ToString()
      {
        return base.ToString() + " " + myBrush;
      }
    }

    private class Line : GraphicArtefact
    {
      private readonly ITestBrush myBrush;
      private readonly EffectType myEffectType;

      public Line(Rect location, ITestBrush brush, EffectType effectType) : base(location)
      {
        myBrush = brush;
        myEffectType = effectType;
      }

      /// <summary>
      /// The effect letter comes after optional whitespace: U for solid underline, W for wave. Any
      /// other character, or the end of input, throws InvalidOperationException carrying the
      /// integer that was read.
      /// </summary>
      public Line(Rect location, int time, TextReader stream, TestEditorGraphics graphics) : base(location)
      {
        Timestamp = time;
        SkipWhitespace(stream);
        int type = stream.Read();
        switch (type)
        {
        case 'U':
          myEffectType = EffectType.SOLID_UNDERLINE;
          break;
        case 'W':
          myEffectType = EffectType.WAVE;
          break;
        default:
          throw new InvalidOperationException(type.ToString(CultureInfo.InvariantCulture));
        }
        myBrush = graphics.ReadBrush(stream);
      }

      public override bool Equals(object obj)
      {
        if (!base.Equals(obj))
          return false;
        Line other = obj as Line;
        if (other == null)
          return false;
        return myEffectType == other.myEffectType && myBrush.Equals(other.myBrush);
      }

      public override int GetHashCode()
      {
        return base.GetHashCode() * 29 * 29 + myBrush.GetHashCode() * 29 + myEffectType.GetHashCode();
      }

      protected override void WriteImpl(TextWriter writer)
      {
        writer.Write('L');
        writer.Write(' ');
        // Any effect other than solid underline is written as W.
        writer.Write(myEffectType == EffectType.SOLID_UNDERLINE ? 'U' : 'W');
        writer.Write(' ');
        myBrush.Write(writer);
      }
    }

    private class Frame : GraphicArtefact
    {
      private readonly ITestBrush myBrush;

      public Frame(Rect location, ITestBrush brush) : base(location)
      {
        myBrush = brush;
      }

      public Frame(Rect location, int time, TextReader stream, TestEditorGraphics graphics) : base(location)
      {
        Timestamp = time;
        myBrush = graphics.ReadBrush(stream);
      }

      public override bool Equals(object obj)
      {
        if (!base.Equals(obj))
          return false;
        Frame other = obj as Frame;
        if (other == null)
          return false;
        return myBrush.Equals(other.myBrush);
      }

      public override int GetHashCode()
      {
        return 29 * base.GetHashCode() + myBrush.GetHashCode();
      }

      /// <summary>
      /// As with Rectangle, location is ignored here, because the point being checked lies inside
      /// both frames.
      /// </summary>
      public override bool EqualsOverPoint(GraphicArtefact artefact)
      {
        Frame other = artefact as Frame;
        return other != null && myBrush.Equals(other.myBrush);
      }

      protected override void WriteImpl(TextWriter writer)
      {
        writer.Write('F');
        writer.Write(' ');
        myBrush.Write(writer);
      }

      public override string ToString()
      {
        return base.ToString() + " " + myBrush;
      }
    }

    /// <summary>
    /// Collects the artefacts whose Location contains the point and orders them by timestamp, which
    /// is paint order. AssertEqual relies on this order to pair expected and actual artefacts.
    /// </summary>
    public GraphicArtefact[] FindArtefactsOver(X x, Y y)
    {
      ArrayList result = new ArrayList();
      foreach (GraphicArtefact artefact in myContents)
      {
        if (artefact.Location.Contains(x, y))
          result.Add(artefact);
      }
      GraphicArtefact[] resultArray = (GraphicArtefact[]) result.ToArray(typeof (GraphicArtefact));
      Array.Sort(resultArray, TimestampComparer.INSTANCE);
      return resultArray;
    }

    private class TimestampComparer : IComparer
    {
      public static readonly TimestampComparer INSTANCE = new TimestampComparer();

      /// <summary>
      /// Returns -1 when left has the earlier timestamp; otherwise returns the sign of the
      /// difference, 0 or 1.
      /// </summary>
      public int Compare(object x, object y)
      {
        GraphicArtefact left = x as GraphicArtefact;
        GraphicArtefact right = y as GraphicArtefact;
        if (left.Timestamp < right.Timestamp)
          return -1;
        return Math.Sign(left.Timestamp - right.Timestamp);
      }
    }

    public void Dispose()
    {
    }
  }
}
