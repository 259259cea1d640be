/*
 * Holds six named, lifetime-bound font properties (code, lookup, list, tip, dialog and menu) that
 * consumers read and observe, and the concrete shell component fills them at construction. Each
 * font comes from a factory run through GetFont. GetFont swallows creation errors, falls back to
 * the system default font, and registers the result for disposal when the lifetime ends.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.UI.Components.Fonts;

namespace JetBrains.UI.CommonControls.Fonts
{
  public abstract class FontsManager
  {
    private readonly IProperty<EitherFont> myDefaultCodeFont;
    private readonly IProperty<EitherFont> myLookupFont;
    private readonly IProperty<EitherFont> myListFont;
    private readonly IProperty<EitherFont> myTipFont;
    private readonly IProperty<EitherFont> myDialogFont;
    private readonly IProperty<EitherFont> myMenuFont;

    protected FontsManager([NotNull] Lifetime lifetime)
    {
      // The lifetime is required because every property is created on it.
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myDefaultCodeFont = new Property<EitherFont>(lifetime, "DefaultCodeFont");
      myLookupFont = new Property<EitherFont>(lifetime, "LookupFont");
      myListFont = new Property<EitherFont>(lifetime, "ListFont");
      myTipFont = new Property<EitherFont>(lifetime, "TipFont");
      myDialogFont = new Property<EitherFont>(lifetime, "DialogFont");
      myMenuFont = new Property<EitherFont>(lifetime, "MenuFont");
    }

    public IProperty<EitherFont> DefaultCodeFont
    {
      get { return myDefaultCodeFont;}
    }

    public IProperty<EitherFont> LookupFont
    {
      get { return myLookupFont; }
    }

    public IProperty<EitherFont> ListFont
    {
      get { return myListFont; }
    }

    public IProperty<EitherFont> TipFont
    {
      get { return myTipFont;}
    }

    public IProperty<EitherFont> DialogFont
    {
      get { return myDialogFont; }
    }

    public IProperty<EitherFont> MenuFont
    {
      get { return myMenuFont;}
    }
  }

  [ShellComponent(ProgramConfigurations.ALL)]
  public class FontsManagerImpl : FontsManager
  {
    public FontsManagerImpl(Lifetime lifetime)
      : base(lifetime)
    {

      // font proxy order
      LookupFont.Value = GetFont(lifetime, () => new Font("Tahoma", 8));
      // Each assignment converts a Font to an EitherFont implicitly, which also builds its
      // WPF-side description; for example 9 pt Arial gets size 12 there.
      ListFont.Value = GetFont(lifetime, () => new Font("Arial", 9));
      DefaultCodeFont.Value = GetFont(lifetime, () => new Font(FontFamily.GenericMonospace, (float) 10, FontStyle.Regular));
      DialogFont.Value = GetFont(lifetime, () => SystemFonts.DialogFont);
      TipFont.Value = GetFont(lifetime, () => SystemFonts.StatusFont);
      MenuFont.Value = GetFont(lifetime, () => SystemFonts.MenuFont);
    }

    /// <summary>
    /// Example: if the getter throws or returns null, font stays null and SystemFonts.DefaultFont
    /// is used in its place, so the property never receives null from here.
    /// </summary>
    private static Font GetFont(Lifetime lifetime, Func<Font> getter)
    {
      Font font=null;

      Logger.CatchSilent(() => font = getter());

      if (font == null)
        font = SystemFonts.DefaultFont;

      // fonts are Lifetimeable
      lifetime.AddDispose(font);

      return font;
    }
  }
}
