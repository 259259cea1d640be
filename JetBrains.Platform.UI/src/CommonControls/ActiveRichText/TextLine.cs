using System.Collections.Generic;

namespace JetBrains.CommonControls.ActiveRichText
{
  /// <summary>
  /// One formattedText visual line (contents of one tag &lt;text></summary>
  public class TextLine
  {
    /// <summary>
    /// The list is stored as given, not copied.
    /// </summary>
    public TextLine(IList<TextPart> parts)
    {
      myParts = parts;
    }

    public IList<TextPart> Parts
    {
      get { return myParts; }
    }

    private readonly IList<TextPart> myParts;
  }
}
