using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.Util;

namespace JetBrains.CommonControls.ActiveRichText
{
  // ========================================================================
  /// <summary>
  /// Represents plain text without formatting (well, there are font family, 
  /// size and style. Everything is MeasureString'ed and fields are immutable
  /// from the client's standpoint).
  /// </summary>
  /// 
  public sealed class FontInfo : IEquatable<FontInfo>
  {
    /// <summary>
    /// Instantiates an instance of FontInfo structure.
    /// </summary>
    /// <param name="fontName">Font family name</param>
    /// <param name="fontSize">Font size</param>
    /// <param name="fontStyle">Font style</param>
    /// <exception cref="ArgumentNullException"><paramref name="fontName"/> is <c>null</c></exception>
    public FontInfo([NotNull]string fontName, float fontSize, FontStyle fontStyle)
    {
      if (fontName == null) throw new ArgumentNullException("fontName");
      FontName = fontName;
      FontSize = fontSize;
      FontStyle = fontStyle;
    }

    /// <summary>
    /// Gets font family name.
    /// </summary>
    [NotNull]
    public string FontName { get; private set; }

    /// <summary>
    /// Gets font size.
    /// </summary>
    public float FontSize { get; private set; }

    /// <summary>
    /// Gets or sets font style.
    /// </summary>
    public FontStyle FontStyle { get; set; }

    #region IEquatable<FontInfo> Members

    /// <summary>
    /// Checks whether this instance is equal to another.
    /// </summary>
    /// <param name="obj">Another instance of <see cref="FontInfo"/>.</param>
    /// <returns><c>True</c> if equal, <c>false</c> otherwise.</returns>
    public bool Equals(FontInfo obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Font size is compared exactly as a float, so 9.0 and 9.0000001 count as different fonts.
      return Equals(obj.FontName, FontName) && obj.FontSize == FontSize && Equals(obj.FontStyle, FontStyle);
    }

    /// <summary>
    /// Checks whether this instance is equal to another.
    /// </summary>
    /// <param name="obj">Another instance of <see cref="FontInfo"/>.</param>
    /// <returns><c>True</c> if equal, <c>false</c> otherwise.</returns>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj is FontInfo && Equals((FontInfo) obj);
    }

    /// <summary>
    /// Gets hash code of this instance. 
    /// </summary>
    /// <returns>Hash code for this instance.</returns>
    public override int GetHashCode()
    {
      unchecked
      {
        int result = FontName.GetHashCode();
        // Combines fields with the multiplier 397 in an unchecked block, so overflow wraps instead
        // of throwing.
        result = (result*397) ^ FontSize.GetHashCode();
        result = (result*397) ^ FontStyle.GetHashCode();
        return result;
      }
    }

    #endregion
  }
}
