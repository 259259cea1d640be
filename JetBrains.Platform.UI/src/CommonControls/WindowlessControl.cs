/*
 * Factory methods that choose an IWindowlessControl for a string, rich text, a rich text block, an
 * image or a presentable item. For a presentable item the checks run in a fixed order. An item
 * with no images and no text yields an empty BitmapWindowlessControl. One image and no text yields
 * a bitmap control that loads the themed icon under the lifetime. No images yields a rich text
 * painter, and anything else falls back to PresentableItemTipPainter. The RenderParams overload
 * follows the same order and passes the parameters on to the painters.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls
{
  public static class WindowlessControl
  {
    [NotNull]
    public static IWindowlessControl Create(string text)
    {
      return new RichTextTipPainter(text);
    }

    [NotNull]
    public static IWindowlessControl Create([NotNull] Lifetime lifetime, [NotNull] IPresentableItem presentableitem, [NotNull] IThemedIconManager themedIconManager)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (presentableitem == null) throw new ArgumentNullException("presentableitem");

      // The empty check must run first, because otherwise the text-only helper would accept an
      // item with no images and empty text.
      if (IsPresentableItemEmpty(presentableitem))
        return new BitmapWindowlessControl();

      // The helper returns an icon only for exactly one image and empty text. For example, two
      // images and no text give null here, and also null from the text-only check, so
      // PresentableItemTipPainter draws that item.
      IconId icon = IsPresentableItemSingleImageOnly(presentableitem);
      if (icon != null)
        return new BitmapWindowlessControl(lifetime, new ThemedIconLoader(icon, themedIconManager));

      RichText text = IsPresentableItemTextOnly(presentableitem);
      if (text != null)
        return new RichTextTipPainter(text);

      return new PresentableItemTipPainter(presentableitem, themedIconManager);
    }

    [NotNull]
    public static IWindowlessControl Create([NotNull] Lifetime lifetime, [NotNull] IPresentableItem presentableitem, [NotNull] RenderParams renderparams, [NotNull] IThemedIconManager themedIconManager)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (presentableitem == null) throw new ArgumentNullException("presentableitem");
      if (renderparams == null) throw new ArgumentNullException("renderparams");

      if (IsPresentableItemEmpty(presentableitem))
        return new BitmapWindowlessControl();

      IconId icon = IsPresentableItemSingleImageOnly(presentableitem);
      if (icon != null)
        return new BitmapWindowlessControl(lifetime, new ThemedIconLoader(icon, themedIconManager));

      RichText text = IsPresentableItemTextOnly(presentableitem);
      if (text != null)
        return new RichTextTipPainter(text, renderparams);

      return new PresentableItemTipPainter(presentableitem, renderparams, themedIconManager);
    }

    [NotNull]
    [Obsolete]
    public static IWindowlessControl Create(RichTextBlock block)
    {
      return new RichTextTipPainter(block);
    }

    [NotNull]
    public static IWindowlessControl Create(RichTextBlock block, IColorThemeManager themeManager)
    {
      return new RichTextTipPainter(block, themeManager);
    }

    [NotNull]
    public static IWindowlessControl Create(RichTextBlock block, RenderParams renderparams)
    {
      return new RichTextTipPainter(block, renderparams);
    }

    [NotNull]
    public static IWindowlessControl Create(RichText richText)
    {
      return new RichTextTipPainter(richText);
    }

    [NotNull]
    public static IWindowlessControl Create([NotNull] Image bitmap)
    {
      if (bitmap == null) throw new ArgumentNullException("bitmap");

      return new BitmapWindowlessControl(bitmap);
    }

    [CanBeNull]
    private static IconId IsPresentableItemSingleImageOnly(IPresentableItem presentableitem)
    {
      // Text takes priority over images: any non-empty text means the item is not image-only.
      if (!RichText.IsNullOrEmpty(presentableitem.RichText))
        return null;
      if (presentableitem.Images.Count != 1)
        return null;

      return presentableitem.Images[0].Icon;
    }

    private static bool IsPresentableItemEmpty(IPresentableItem presentableitem)
    {
      return presentableitem.Images.Count == 0 && RichText.IsNullOrEmpty(presentableitem.RichText);
    }

    [CanBeNull]
    private static RichText IsPresentableItemTextOnly(IPresentableItem presentableitem)
    {
      // Any image at all means the item is not text-only. The returned text can be null, and
      // callers treat null as "not text-only".
      if (presentableitem.Images.Count != 0)
        return null;

      return presentableitem.RichText;
    }
  }
}
