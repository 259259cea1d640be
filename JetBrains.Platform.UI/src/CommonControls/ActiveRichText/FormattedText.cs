using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.CommonControls.ActiveRichText
{
  /// <summary>
  /// Represents formatted text: an array of <see cref="TextLine"/> instances it consists of.
  /// </summary>
  /// 
  public class FormattedText
  {
    private readonly IList<TextLine> myLines;

    /// <summary>
    /// Instantiates formatted text.
    /// </summary>
    /// <param name="lines">Array of lines.</param>
    public FormattedText([NotNull] IList<TextLine> lines)
    {
      // Keeps the caller's list, not a copy; later changes to it show through Lines.
      myLines = lines;
    }

    /// <summary>
    /// Gets array of lines.
    /// <remarks>To get a text instance line should be either a linebreak or a complete <see cref="TextWord"/> instance.</remarks>
    /// </summary>
    [NotNull]
    public IList<TextLine> Lines
    {
      get { return myLines; }
    }
  }
}
