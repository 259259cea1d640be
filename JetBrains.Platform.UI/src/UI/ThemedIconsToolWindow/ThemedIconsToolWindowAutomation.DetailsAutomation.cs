/*
 * Builds the details model for one selected icon. It holds the icon's id text and its formatted
 * owner pack name. For each theme the icon defines, it adds a section with the image, its size
 * text and its image kind, and a large preview image. Both lists are built from one sorted theme
 * sequence, so the section and the preview at the same index describe the same theme. Images are
 * fetched through the icon id owner, which logs lookup errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  public partial class ThemedIconsToolWindowAutomation
  {
    public class DetailsAutomation : AAutomation
    {
      /// <summary>
      /// The constructor fills both lists with one entry per theme, in the same order.
      /// </summary>
      public readonly IList<DetailsThemeSectionAutomation> ThemeSections = new List<DetailsThemeSectionAutomation>();
      public readonly IList<DetailsIconLargePreviewAutomation> LargePreviews = new List<DetailsIconLargePreviewAutomation>();

      private readonly string[] myIconThemes;
      /// <summary>
      /// True when the theme list is null or empty. Both lists then stay empty.
      /// </summary>
      public readonly bool IsNoThemeListAvailable;

      public readonly RichText.RichText OwnerNameIfAvail;
      public readonly string IconId;

      /// <summary>
      /// A null theme list, given when the icon is not in the collected set, yields no sections and
      /// sets IsNoThemeListAvailable.
      /// </summary>
      public DetailsAutomation(Lifetime lifetime, CompiledIconId icon, CompiledIconIdOwner iconidowner, [CanBeNull] string[] iconthemes)
      {
        myIconThemes = iconthemes;

        IconId = icon.ToString();
        // An empty pack value becomes a bold red "<N/A>".
        OwnerNameIfAvail = FormatOwnerName(icon.IconPack.Value);

        // Each theme name becomes a single aspect named "AspectName" with weight 1. This is the
        // same shape the row's size and cell lookups use, so a given name resolves to the same
        // image there.
        IList<IconThemeAspect> aspects = myIconThemes == null ? (IList<IconThemeAspect>) EmptyArray.GetInstance<IconThemeAspect>() : myIconThemes.Select(s => new IconThemeAspect("AspectName", 1, s)).ToList();
        IsNoThemeListAvailable = aspects.IsNullOrEmpty();

        // Themes are ordered by the string form of their aspect, so sections and previews appear
        // in the same order.
        var themes = aspects.OrderBy(theme => theme.ToString()).Select(aspect => new { Name = aspect.AspectValue, Theme = IconTheme.FromSingleAspect(aspect) }).ToList();

        ThemeSections.AddRange(themes.Select(theme => new DetailsThemeSectionAutomation(icon, theme.Theme, theme.Name, iconidowner)));
        LargePreviews.AddRange(themes.Select(theme => new DetailsIconLargePreviewAutomation(icon, theme.Theme, iconidowner)));
      }

      public class DetailsThemeSectionAutomation : AAutomation
      {
        public readonly string ThemeName;
        public readonly ImageSource ImageSource;
        public readonly RichText.RichText ImageSizeText;
        public readonly ThemedIconRowAutomation.ImageSourceType ImageSourceType;

        public DetailsThemeSectionAutomation(CompiledIconId icon, IconTheme theme, string name, IIconIdOwner iconidowner)
        {
          ThemeName = name;
          // TryGetImage can return null. ImageSizeText then stays null, and ImageSourceType keeps
          // its enum default, Vector.
          ImageSource = iconidowner.TryGetImage(icon, theme, null, OnError.LogException);

          if (ImageSource != null)
          {
            // For example, a 16 by 16 source gives "16×16".
            ImageSizeText = ThemedIconRowAutomation.SizeToText(new Size(ImageSource.Width, ImageSource.Height));
            ImageSourceType = ThemedIconRowAutomation.ImageSourceToType(ImageSource);
          }
        }
      }

      public class DetailsIconLargePreviewAutomation : AAutomation
      {
        public readonly IconTheme Theme;
        public readonly CompiledIconId ThemedIcon;
        public readonly ImageSource ImageSource;

        public DetailsIconLargePreviewAutomation([NotNull] CompiledIconId themedIcon, [NotNull] IconTheme theme, IIconIdOwner iconidowner)
        {
          // Both arguments are checked before any image lookup runs.
          if (theme == null)
          {
            throw new ArgumentNullException("theme");
          }
          if (themedIcon == null)
          {
            throw new ArgumentNullException("themedIcon");
          }

          Theme = theme;
          ThemedIcon = themedIcon;

          // May be null if the lookup fails. Failures are logged rather than thrown.
          ImageSource = iconidowner.TryGetImage(themedIcon, theme, null, OnError.LogException);
        }
      }
    }
  }
}
