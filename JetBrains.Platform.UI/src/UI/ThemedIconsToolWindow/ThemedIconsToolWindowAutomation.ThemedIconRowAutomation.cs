/*
 * Models one icon row in the list. A row holds the icon id, the theme names the icon defines, the
 * manager's live current image, a tooltip model and a size cell. Cells for single themes are built
 * on demand through TryGetTheme and cached by theme name. The static helpers SizeToText and
 * ImageSourceToType format sizes and classify image sources, and the details and tooltip models
 * use them too. Derived properties follow the live image until the lifetime passed to the row
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.Lazy;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  public partial class ThemedIconsToolWindowAutomation
  {
    /// <summary>
    /// One list row per icon. Theme cells are created on first request and cached per theme name.
    /// </summary>
    public class ThemedIconRowAutomation : AAutomation
    {
      /// <summary>
      /// Exposed so tiles can share the row's lifetime.
      /// </summary>
      internal readonly Lifetime myLifetime;

      /// <summary>
      /// TryGetTheme and the list filter both check theme names against this array.
      /// </summary>
      public readonly string[] IconThemes;
      private readonly CompiledIconIdOwner myIconIdOwner;
      public readonly IProperty<ImageSource> CurrentImage;
      public readonly ThemedIconTooltipAutomation Tooltip;
      public readonly SizeCellAutomation Size;

      /// <summary>
      /// Cache keyed by theme name. A cell, and the image it loads, is created once per name and
      /// reused afterwards.
      /// </summary>
      private readonly Dictionary<string, IconInThemeCellAutomation> myMapThemeToCell = new Dictionary<string, IconInThemeCellAutomation>();

      public ThemedIconRowAutomation(Lifetime lifetime, CompiledIconId icon, string[] iconthemes, IThemedIconManager themedIconManager, CompiledIconIdOwner iconidowner)
      {
        myLifetime = lifetime;

        IconThemes = iconthemes;
        myIconIdOwner = iconidowner;

        IconId = icon;
        // This is the manager's live property itself, not a derived one. Tiles reuse the same
        // property.
        CurrentImage = themedIconManager.Icons[IconId].LiveImageSource;
        Tooltip = new ThemedIconTooltipAutomation(lifetime, icon, themedIconManager);

        Size = new SizeCellAutomation(lifetime, icon, themedIconManager, iconthemes, iconidowner);
      }

      public CompiledIconId IconId
      {
        get;
        private set;
      }


      public class SizeCellAutomation : AAutomation
      {
        public readonly IProperty<Size> CurrentSize;
        public readonly IProperty<RichText.RichText> CurrentSizeText;

        private readonly JetBrains.Util.Lazy.Lazy<RichText.RichText> myCommonSizeText;
        public RichText.RichText CommonSizeText
        {
          get
          {
            return myCommonSizeText.Value;
          }
        }

        public SizeCellAutomation(Lifetime lifetime, CompiledIconId icon, IThemedIconManager themedIconManager, string[] iconthemes, IIconIdOwner iconidowner)
        {
          var loader = themedIconManager.Icons[icon];

          // Both properties are views derived from the live image and update with it while the
          // lifetime lasts.
          CurrentSize = loader.LiveImageSource.Select(lifetime, "ToSize", (src) => new Size(src.Width, src.Height));
          CurrentSizeText = CurrentSize.Select(lifetime, "SizeToText", SizeToText);

          // Computed lazily because it loads the image for every theme. A single distinct size
          // across all loaded images is shown as that size; otherwise, including when no image
          // loads, a red "<varies>" is shown.
          myCommonSizeText = Lazy.Of(() =>
            {
              // SelectNotNull drops themes whose lookup returns null, so only loaded images count.
              // For example, sizes 16×16, 16×16 and a failed load give one distinct size, "16×16".
              // Sizes 16×16 and 32×32 give "<varies>".
              var sizes = iconthemes.
                SelectNotNull(
                  (string theme) =>
                    iconidowner.TryGetImage(icon, IconTheme.FromSingleAspect(new IconThemeAspect("AspectName", 1.0, theme)), null, OnError.LogException)).
                Select(image => image.GetSize()).
                Distinct().ToList();

              // True only when exactly one distinct size remains.
              if (sizes.IsSingle())
              {
                return SizeToText(sizes.Single());
              }

              return new RichText.RichText("<varies>", new TextStyle(System.Drawing.FontStyle.Bold, System.Drawing.Color.Red));
            });
        }
      }

      [CanBeNull]
      public IconInThemeCellAutomation TryGetTheme(ThemeColumnHeaderAutomation theme)
      {
        // Returns null for themes this icon does not define. The export relies on this to skip
        // those themes.
        if (!IconThemes.Contains(theme.ThemeName))
          return null;

        // The factory runs only when the name is missing, so the theme object from the first
        // header that asks is the one kept.
        return myMapThemeToCell.GetOrCreateValue(theme.ThemeName, () => new IconInThemeCellAutomation(theme.Theme, theme.ThemeName, IconId, myIconIdOwner));
      }

      public class IconInThemeCellAutomation : AAutomation
      {
        public readonly ImageSource ImageSource;
        public readonly RichText.RichText IconId;
        public readonly RichText.RichText ThemeName;
        public readonly RichText.RichText ImageSourceSize;

        public IconInThemeCellAutomation(IconTheme theme, string themename, CompiledIconId themedIcon, IIconIdOwner iconidowner)
        {
          IconId = themedIcon.ToString();
          ThemeName = themename;

          ImageSource = iconidowner.TryGetImage(themedIcon, theme, null, OnError.LogException);
          // A failed lookup gives empty text rather than null.
          ImageSourceSize = ImageSource != null ? SizeToText(new Size(ImageSource.Width, ImageSource.Height)) : new RichText.RichText();
        }
      }

      public static RichText.RichText SizeToText(Size size)
      {
        RichText.RichText retval = new RichText.RichText();

        // The value counts as whole only when it is within double.Epsilon of its floor, which in
        // effect means exact equality. Whole values print with "N0" in the default color. Others
        // print in maroon with three decimals, so 16.5 shows as "16.500". Both formats use the
        // current culture's separators.
        if (Math.Abs(size.Width - Math.Floor(size.Width)) < double.Epsilon)
        {
          retval.Append(Math.Floor(size.Width).ToString("N0"));
        }
        else
        {
          retval.Append(size.Width.ToString("N03"), TextStyle.FromForeColor(System.Drawing.Color.Maroon));
        }

        // The separator is always in the default style, whatever styles the two numbers have.
        retval.Append("×", TextStyle.Default);

        if (Math.Abs(size.Height - Math.Floor(size.Height)) < double.Epsilon)
        {
          retval.Append(Math.Floor(size.Height).ToString("N0"));
        }
        else
        {
          retval.Append(size.Height.ToString("N03"), TextStyle.FromForeColor(System.Drawing.Color.Maroon));
        }

        return retval;
      }

      public enum ImageSourceType
      {
        Vector,
        RasterFromStream,
        RasterOther,
        Custom
      }

      /// <summary>
      /// Order matters here. BitmapFrame derives from BitmapSource, so it must be tested first, or
      /// frames loaded from streams would be classed as RasterOther. A DrawingImage counts as
      /// vector, and any other source type falls through to Custom.
      /// </summary>
      public static ImageSourceType ImageSourceToType(ImageSource source)
      {
        if (source is BitmapFrame)
        {
          return ImageSourceType.RasterFromStream;
        }

        if (source is BitmapSource)
        {
          return ImageSourceType.RasterOther;
        }

        if (source is DrawingImage)
        {
          return ImageSourceType.Vector;
        }

        return ImageSourceType.Custom;
      }
    }
  }
}
