/*
 * Bundles the font, colors, trimming, hotkey-prefix handling, padding, effect and text-rendering
 * method into one mutable object that can be frozen. Every property setter checks a read-only flag
 * before storing; SetReadonly sets that flag for good, and Clone is the way to get an editable
 * copy of a frozen instance such as the shared Empty. Equals and GetHashCode compare every stored
 * value plus the flag. ToString serializes the same values through DumpToXaml as the attributes of
 * a single XML element.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Text;
using System.Xml;
using JetBrains.UI.RichText;
using JetBrains.Util.DataStructures;

namespace JetBrains.UI
{
  /// <summary>Describes where document should be painted</summary>
  public class RenderParams : ICloneable
  {
    /// <summary>
    /// Read once when the type is initialized, so later changes to the system default font do not
    /// reach instances created afterwards.
    /// </summary>
    protected static readonly Font myDefaultFont = SystemFonts.DefaultFont;
    /// <summary>
    /// Not readonly, so a subclass can change it; each new instance copies the current value at
    /// construction through DefaultTextRenderingMethod.
    /// </summary>
    protected static TextRenderingMethod myDefaultTextRenderingMethod = TextRenderingMethod.Gdi;

    public RenderParams()
    {}

    /// <summary>
    /// Field initializers run before this body, so a locked instance still starts with the default
    /// font, padding and trimming. Only subclasses and Empty can create an instance that is locked
    /// from the start.
    /// </summary>
    protected RenderParams(bool @readonly) { myReadonly = @readonly; }

    #region Implementation of ICloneable

    public RenderParams Clone()
    {
      // The copy is always writable, even when this instance is read-only, so a copy of a locked
      // instance never equals it. TextRenderingMethod is copied along with the other values.
      return new RenderParams()
        {
          Font = Font, FontStyle = FontStyle, NeutralForegroundColor = NeutralForegroundColor,
          NeutralBackgroundColor = NeutralBackgroundColor, ExpectedBackgroundColorHint = ExpectedBackgroundColorHint,
          ExpectedBackgroundColorHintMode = ExpectedBackgroundColorHintMode, Trimming = Trimming,
          Mnemonics = Mnemonics, Padding = Padding, OverrideForegroundColor = OverrideForegroundColor,
          OverrideBackgroundColor = OverrideBackgroundColor, Effect = Effect, EffectColor = EffectColor,
          TextRenderingMethod = TextRenderingMethod
        };
    }

    object ICloneable.Clone() { return Clone(); }

    #endregion

    /// <summary>
    /// Writes one RenderParams element whose attributes come from each value's ToString; only
    /// Padding is formatted with the invariant culture. The caller owns the writer and must have it
    /// positioned where an element may start.
    /// </summary>
    public void DumpToXaml(XmlWriter writer)
    {
      writer.WriteStartElement(@"RenderParams");
      writer.WriteAttributeString(@"Font", Font.ToString());
      writer.WriteAttributeString(@"FontStyle", FontStyle.ToString());
      writer.WriteAttributeString(@"NeutralForegroundColor", NeutralForegroundColor.ToString());
      writer.WriteAttributeString(@"NeutralBackgroundColor", NeutralBackgroundColor.ToString());
      writer.WriteAttributeString(@"ExpectedBackgroundColorHint", ExpectedBackgroundColorHint.ToString());
      writer.WriteAttributeString(@"ExpectedBackgroundColorHintMode", ExpectedBackgroundColorHintMode.ToString());
      writer.WriteAttributeString(@"Trimming", Trimming.ToString());
      writer.WriteAttributeString(@"Mnemonics", Mnemonics.ToString());
      writer.WriteAttributeString(@"Padding", Padding.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString(@"OverrideForegroundColor", OverrideForegroundColor.ToString());
      writer.WriteAttributeString(@"OverrideBackgroundColor", OverrideBackgroundColor.ToString());
      writer.WriteAttributeString(@"Effect", Effect.ToString());
      writer.WriteAttributeString(@"EffectColor", EffectColor.ToString());
      writer.WriteAttributeString(@"TextRenderingMethod", TextRenderingMethod.ToString());
      writer.WriteEndElement();
    }

    #region Readonly feature

    /// <summary>
    /// Filled lazily by Empty and shared by all callers; since it is locked, any setter call on it
    /// throws.
    /// </summary>
    protected static RenderParams myEmpty;
    protected FontStyle myFontStyle;
    protected Font myFont = RenderParams.DefaultFont;
    protected Color myNeutralForegroundColor = Color.Empty;
    protected Color myNeutralBackgroundColor = Color.Empty;
    protected Color myExpectedBackgroundColorHint = Color.Empty;
    protected ExpectedBackgroundColorHintMode myExpectedBackgroundColorHintMode;
    protected StringTrimming myTrimming = StringTrimming.EllipsisCharacter;
    protected HotkeyPrefix myMnemonics;
    /// <summary>
    /// Default spacing of 4; the setter accepts any int, including negative values.
    /// </summary>
    protected int myPadding = 4;
    protected Color myOverrideForegroundColor = Color.Empty;
    protected Color myOverrideBackgroundColor = Color.Empty;
    protected TextStyle.EffectStyle myEffect;
    protected Color myEffectColor = Color.Empty;
    protected TextRenderingMethod myTextRenderingMethod = RenderParams.DefaultTextRenderingMethod;
    /// <summary>
    /// Set by the protected constructor or SetReadonly and never cleared; it is also part of
    /// equality and the hash code.
    /// </summary>
    protected bool myReadonly;

    public Font Font
    {
      get { return myFont; }
      set
      {
        // The locked check comes before the null check, so a locked instance reports read-only
        // even for a null value.
        if (myReadonly)
          throw new ReadOnlyException("The instance is read-only.");
        if (value == null)
          throw new ArgumentNullException("value");
        myFont = value;
      }
    }

    public FontStyle FontStyle
    {
      get { return myFontStyle; }
      set
      {
        // The setters up to ExpectedBackgroundColorHintMode throw ReadOnlyException, while those
        // from Trimming on throw NotSupportedException, so code catching only one exception type
        // will miss the other.
        if (myReadonly)
          throw new ReadOnlyException("The instance is read-only.");
        myFontStyle = value;
      }
    }

    public Color NeutralForegroundColor
    {
      get { return myNeutralForegroundColor; }
      set
      {
        if (myReadonly)
          throw new ReadOnlyException("The instance is read-only.");
        else myNeutralForegroundColor = value;
      }
    }

    public Color NeutralBackgroundColor
    {
      get { return myNeutralBackgroundColor; }
      set
      {
        if (myReadonly)
          throw new ReadOnlyException("The instance is read-only.");
        else myNeutralBackgroundColor = value;
      }
    }

    public Color ExpectedBackgroundColorHint
    {
      get { return myExpectedBackgroundColorHint; }
      set
      {
        if (myReadonly)
          throw new ReadOnlyException("The instance is read-only.");
        else myExpectedBackgroundColorHint = value;
      }
    }

    public ExpectedBackgroundColorHintMode ExpectedBackgroundColorHintMode
    {
      get { return myExpectedBackgroundColorHintMode; }
      set
      {
        if (myReadonly)
          throw new ReadOnlyException("The instance is read-only.");
        else
          myExpectedBackgroundColorHintMode = value;
      }
    }

    public StringTrimming Trimming
    {
      get { return myTrimming; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myTrimming = value;
      }
    }

    public HotkeyPrefix Mnemonics
    {
      get { return myMnemonics; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myMnemonics = value;
      }
    }

    public int Padding
    {
      get { return myPadding; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myPadding = value;
      }
    }

    public Color OverrideForegroundColor
    {
      get { return myOverrideForegroundColor; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myOverrideForegroundColor = value;
      }
    }

    public Color OverrideBackgroundColor
    {
      get { return myOverrideBackgroundColor; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myOverrideBackgroundColor = value;
      }
    }

    public TextStyle.EffectStyle Effect
    {
      get { return myEffect; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myEffect = value;
      }
    }

    public Color EffectColor
    {
      get { return myEffectColor; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myEffectColor = value;
      }
    }

    public TextRenderingMethod TextRenderingMethod
    {
      get { return myTextRenderingMethod; }
      set
      {
        if (myReadonly)
          throw new NotSupportedException("The instance is read-only.");
        else myTextRenderingMethod = value;
      }
    }

    public static RenderParams Empty
    {
      // The first access creates a locked instance with default values. Because Equals compares
      // the flag, Empty never equals a freshly constructed writable instance even though every
      // other value matches.
      get { return myEmpty ?? (myEmpty = new RenderParams(true)); }
    }

    public static Font DefaultFont { get { return myDefaultFont; } }
    public static TextRenderingMethod DefaultTextRenderingMethod { get { return myDefaultTextRenderingMethod; } }
    public bool Readonly { get { return myReadonly; } }

    /// <summary>Removes all colors from existing state</summary>
    public void ResetColors()
    {
      // On a locked instance the first assignment throws before anything changes, so no colors are
      // partly reset. On a writable one, all six colors become Color.Empty, while font, padding
      // and other non-color settings keep their values.
      NeutralBackgroundColor = Color.Empty;
      NeutralForegroundColor = Color.Empty;
      ExpectedBackgroundColorHint = Color.Empty;
      OverrideBackgroundColor = Color.Empty;
      OverrideForegroundColor = Color.Empty;
      EffectColor = Color.Empty;
    }

    /// <summary>
    /// One-way: no member clears the flag. Freezing changes the hash code, so set it before using
    /// the instance as a dictionary or set key.
    /// </summary>
    public void SetReadonly()
    {
      myReadonly = true;
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
        return true;
      var other = obj as RenderParams;
      if (other == null)
        return false;

      // Font is a reference type, so the static object.Equals handles nulls on either side and
      // otherwise calls Font.Equals, which compares font attributes rather than identity.
      if (!Equals(myFont, other.myFont))
        return false;
      if (!Equals(myFontStyle, other.myFontStyle))
        return false;
      if (!Equals(myNeutralForegroundColor, other.myNeutralForegroundColor))
        return false;
      if (!Equals(myNeutralBackgroundColor, other.myNeutralBackgroundColor))
        return false;
      if (!Equals(myExpectedBackgroundColorHint, other.myExpectedBackgroundColorHint))
        return false;
      if (!Equals(myExpectedBackgroundColorHintMode, other.myExpectedBackgroundColorHintMode))
        return false;
      if (!Equals(myTrimming, other.myTrimming))
        return false;
      if (!Equals(myMnemonics, other.myMnemonics))
        return false;
      if (myPadding != other.myPadding)
        return false;
      if (!Equals(myOverrideForegroundColor, other.myOverrideForegroundColor))
        return false;
      if (!Equals(myOverrideBackgroundColor, other.myOverrideBackgroundColor))
        return false;
      if (!Equals(myEffect, other.myEffect))
        return false;
      if (!Equals(myEffectColor, other.myEffectColor))
        return false;
      if (!Equals(myTextRenderingMethod, other.myTextRenderingMethod))
        return false;
      // Two instances with identical values differ if only one is locked; for example, a Clone of
      // a frozen instance is unequal to its source until SetReadonly is called on the copy.
      if (!Equals(myReadonly, other.myReadonly))
        return false;

      return true;
    }

    public override int GetHashCode()
    {
      // Each step multiplies by 29 and adds the next value's hash. For example, with a font hash
      // of 1 and a FontStyle hash of 0, the result is 29 after the second step and 841 after the
      // third if that color's hash is 0. Overflow wraps in the default unchecked context.
      int result = (myFont != null ? myFont.GetHashCode() : 0);
      result = 29 * result + myFontStyle.GetHashCode();
      result = 29 * result + myNeutralForegroundColor.GetHashCode();
      result = 29 * result + myNeutralBackgroundColor.GetHashCode();
      result = 29 * result + myExpectedBackgroundColorHint.GetHashCode();
      result = 29 * result + myExpectedBackgroundColorHintMode.GetHashCode();
      result = 29 * result + myTrimming.GetHashCode();
      result = 29 * result + myMnemonics.GetHashCode();
      // Padding is an int and is added directly rather than through GetHashCode.
      result = 29 * result + myPadding;
      result = 29 * result + myOverrideForegroundColor.GetHashCode();
      result = 29 * result + myOverrideBackgroundColor.GetHashCode();
      result = 29 * result + myEffect.GetHashCode();
      result = 29 * result + myEffectColor.GetHashCode();
      result = 29 * result + myTextRenderingMethod.GetHashCode();
      // The flag is hashed to match its use in Equals, so any property change or freezing alters
      // the hash.
      result = 29 * result + myReadonly.GetHashCode();
      return result;
    }

    public override string ToString()
    {
      var builder = new StringBuilder();
      // The using block disposes the writer, which flushes its output into the builder before it
      // is read below.
      using (var writer = XmlWriter.Create(builder, JetBrains.Util.XmlWriterEx.WriterSettings))
        DumpToXaml(writer);

      return builder.ToString();
    }

    #endregion
  }
}
