/*
 * Word-wraps rich text blocks to a pixel width. RichTextBlockParameters holds interline spacing
 * and alignment and can write itself as one XML element. RichTextBlockPresenter keeps a content
 * block and its unwrapped size, measured in SetContent. It also keeps a reflowed copy that
 * PerformLayout rebuilds whenever the content or size changes; changing RenderParams afterwards
 * neither re-measures nor re-lays out. RichTextBlockFormatter.Format for a block passes empty and
 * blank lines through unchanged in meaning and wraps every other line with Format for a single
 * line. That method repeatedly cuts the line at the last splitter character that still fits the
 * width.
 */
using System;
using System.Drawing;
using System.Text;
using System.Xml;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.RichText {
  public struct RichTextBlockParameters {
    private ContentAlignment myAlignment;
    private int myInterlineSpacing;


    public static RichTextBlockParameters Default {
      get { return new RichTextBlockParameters(0, ContentAlignment.TopLeft); }
    }

    public RichTextBlockParameters(int interlineSpacing, ContentAlignment alignment) {
      myInterlineSpacing = interlineSpacing;
      myAlignment = alignment;
    }

    /// <summary>
    /// Alignment falls back to TopLeft, matching Default.
    /// </summary>
    public RichTextBlockParameters(int interlineSpacing) {
      myAlignment = ContentAlignment.TopLeft;
      myInterlineSpacing = interlineSpacing;
    }

    public ContentAlignment Alignment {
      get { return myAlignment; }
      set { myAlignment = value; }
    }

    public int InterlineSpacing {
      get { return myInterlineSpacing; }
      set { myInterlineSpacing = value; }
    }

    public void DumpToXaml(XmlWriter writer) {
      writer.WriteStartElement("RichTextBlockParameters");
      // Invariant culture keeps the number's format independent of the current locale.
      writer.WriteAttributeString("InterlineSpacing", InterlineSpacing.ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteAttributeString("Alignment", Alignment.ToString());
      writer.WriteEndElement();
    }

    public override string ToString() {
      StringBuilder builder = new StringBuilder();
      // The writer is disposed before the builder is read so that its buffered output is flushed
      // into the builder.
      using (XmlWriter writer = XmlWriter.Create(builder, XmlWriterEx.WriterSettings)) {
        DumpToXaml(writer);
      }

      return builder.ToString();
    }
  }

  [Obsolete("Possibly, useless.")]
  public class RichTextBlockPresenter {
    protected RichTextBlock myContent = new RichTextBlock();
    protected Size myDesiredSize;
    protected RichTextBlock myReflowedContent = new RichTextBlock();
    protected RenderParams myRenderParams = RenderParams.Empty;
    protected Size mySize;

    public RichTextBlock Content {
      get { return myContent; }
    }

    public Size DesiredSize {
      get { return myDesiredSize; }
    }

    public RenderParams RenderParams {
      get { return myRenderParams; }
      set {
        if (value == null) {
          throw new ArgumentNullException("value");
        }
        myRenderParams = value;
      }
    }

    public Size Size {
      get { return mySize; }
    }

    protected RichTextBlock ReflowedContent {
      get { return myReflowedContent; }
    }

    /// <summary>
    /// Measures without touching the stored reflowed content. If the constraint is at least the
    /// desired width, the desired width is kept and only the height is clamped; for example,
    /// desired 200x40 with constraint 300x30 gives 200x30. Otherwise the content is reflowed to the
    /// constraint width, and both dimensions are clamped.
    /// </summary>
    public Size GetConstrainedSize(Graphics g, Size sizeConstraint) {
      if (sizeConstraint.Width >= DesiredSize.Width) {
        Size desiredSize = DesiredSize;
        return new Size(desiredSize.Width, Math.Min(DesiredSize.Height, sizeConstraint.Height));
      } else {
        RichTextBlock reflowedContent = RichTextBlockFormatter.Format(Content, sizeConstraint.Width, g, RenderParams);
        Size size = reflowedContent.GetSize(g, RenderParams);
        return new Size(Math.Min(size.Width, sizeConstraint.Width), Math.Min(size.Height, sizeConstraint.Height));
      }
    }

    public void SetContent(Graphics g, RichTextBlock value) {
      if (value == null) {
        throw new ArgumentNullException("value");
      }

      myContent = value;
      // The desired size is the unwrapped size under the RenderParams current at this call.
      myDesiredSize = value.GetSize(g, RenderParams);
      PerformLayout(g);
    }

    public void SetSize(Graphics g, Size size) {
      if (size.Width < 0 || size.Height < 0) {
        throw new ArgumentOutOfRangeException("The size must be non-negative.");
      }

      mySize = size;
      PerformLayout(g);
    }

    protected void PerformLayout(Graphics g) {
      // Before SetSize is called, Size is zero, and Format then returns an empty block.
      myReflowedContent = RichTextBlockFormatter.Format(Content, Size.Width, g, RenderParams);
    }
  }

  public class RichTextBlockFormatter {
    /// <summary>
    /// A line may break after any of these characters, because the split position is placed just
    /// past the splitter it found.
    /// </summary>
    private static readonly char[] ourSplitters = new char[] {' ', '"', ';', ':', '.', '-'};

    public static RichTextBlock Format(RichTextBlock block, int width, Graphics g, RenderParams renderparams) {
      if (block == null) {
        throw new ArgumentNullException("block");
      }
      if (width < 0) {
        throw new ArgumentOutOfRangeException("width", width, "The width must be non-negative.");
      }
      if (g == null) {
        throw new ArgumentNullException("g");
      }
      if (renderparams == null) {
        throw new ArgumentNullException("renderparams");
      }
      // A zero width yields an empty block with default parameters, dropping every line.
      if (width == 0) {
        return new RichTextBlock();
      }

      RichTextBlock formattedOne = new RichTextBlock(block.Parameters);
      // Empty lines stay empty and whitespace-only lines become a single space. Format for a
      // single line would return no lines for them once trailing whitespace is trimmed, so the
      // blank line would vanish.
      foreach (RichText line in block.Lines) {
        if (line.Length == 0)
          formattedOne.Add("");
        else if (line.Trim().Length == 0)
          formattedOne.Add(" ");
        else
          formattedOne.AddLines(Format(line, width, g, renderparams));
      } // foreach

      return formattedOne;
    }

    /// <summary>
    /// The returned block has default parameters; the block overload copies its own parameters onto
    /// the combined result.
    /// </summary>
    public static RichTextBlock Format(RichText text, int width, Graphics g, RenderParams renderparams) {
      if (text == null) {
        throw new ArgumentNullException("text");
      }
      if (width < 0) {
        throw new ArgumentOutOfRangeException("width", width, "The width must be non-negative.");
      }
      if (g == null) {
        throw new ArgumentNullException("g");
      }
      if (renderparams == null) {
        throw new ArgumentNullException("renderparams");
      }

      RichTextBlock result = new RichTextBlock();
      if (text.Length == 0) {
        return result;
      }

      // Trailing whitespace is trimmed so that it cannot force an extra wrap.
      RichText source = text.TrimEnd();
      int oldLength = source.Length;
      while (source.GetSize(g, renderparams).Width > width && source.Length > 0) {
        int index = source.GetIndexFromPoint(g, renderparams, width) - 1;
        index = index >= 0 ? index : 0;
        int splitPos = source.Text.LastIndexOfAny(ourSplitters, index); // could be -1
        splitPos = splitPos != -1 ? splitPos : index + 1;
        splitPos = (splitPos <= index) ? splitPos + 1 : splitPos;
        // At least one character is always cut off, so each pass can shorten the source.
        splitPos = splitPos > 0 ? splitPos : 1;

        RichText[] parts = source.Split(splitPos);
        // The first part is right-trimmed and the rest left-trimmed, so wrapped lines neither end
        // nor begin with spaces.
        result.Add(parts[0].TrimEnd());
        source = parts[1].TrimStart();

        // If we assume the input text is incorrect (e.g. it contains non-breakable line), there could be an endless loop because of splitPos being 0. 
        if (source.Length >= oldLength) {
          throw new System.InvalidOperationException(string.Format("The leftover length has not decreased after cutting the line. Source text: “{0}”, leftover: “{1}”, old-len: {2}, new-len: {3}.", text.DumpToString(), source.DumpToString(), oldLength, source.Length));
        }
        oldLength = source.Length;
      }

      // Whatever is left now fits the width and becomes the final line.
      if (source.Length > 0) {
        result.Add(source);
      }

      return result;
    }
  }
}
