/*
 * Lays out a PresentableItemBlock inside a rectangle and can paint it, measure it and hit-test it.
 * Left images stack rightward from the left edge and right images stack leftward from the right
 * edge, in collection order. Padding goes only between neighbouring images on the same side, plus
 * one more between the last image on a side and the text. The text gets what remains between the
 * two cursors. Render, GetTextLeftRight and HitTest each repeat this walk, so a layout change must
 * be made in all three, and Measure must stay consistent with it.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.UI;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  public static class PresentableItemBlockRenderer
  {
    public static void Render(Graphics g, PresentableItemBlock item, Rectangle bounds, RenderParams renderparams,
      IThemedIconManager themedIconManager)
    {
      if (g == null) throw new ArgumentNullException("g");
      if (item == null) throw new ArgumentNullException("item");
      if (renderparams == null) throw new ArgumentNullException("renderparams");
      // Empty areas draw nothing; bounds is then normalized before any coordinates are taken from
      // it.
      if (bounds.IsEmptyArea())
        return;
      bounds = bounds.Normalize();

      // left and right are the next free cell of the format image list where to paint...
      int left = bounds.Left;
      // Example with bounds 0..100 and Padding 2: two left images 16 wide are drawn at 0 and 18,
      // and a 16 wide right image is drawn at 84. After the loop, left becomes 36 and right
      // becomes 82, so the text gets x 36 and width 46.
      int right = bounds.Right;

      foreach (PresentableItemImage image in item.Images)
      {
        IconId icon = image.Icon;
        Image img = themedIconManager.Icons[icon].CurrentGdipBitmapNotSure();

        switch (image.Placement)
        {
          case ImagePlacement.LEFT:
            // True only once an image is already on this side, so the first image touches the edge
            // and later ones are spaced by Padding.
            if (left > bounds.Left)
            {
              left += renderparams.Padding;
            }

            // Images are drawn at their own pixel size, top-aligned, and are never clipped or
            // scaled to the bounds height.
            g.DrawImageUnscaled(img, left, bounds.Top, img.Width, img.Height);
            left += img.Width;
            break;

          case ImagePlacement.RIGHT:
            if (right < bounds.Right)
            {
              right -= renderparams.Padding;
            }
            right -= img.Width;

            g.DrawImageUnscaled(img, right, bounds.Top, img.Width, img.Height);
            break;

          default:
            throw new InvalidOperationException(string.Format(
              "{0} is not a valid placement for the presentable item image {1}.", image.Placement, image));
        }
      }

      // Reserves the padding between the image run and the text, but only on sides that received
      // an image.
      if (left > bounds.Left)
      {
        left += renderparams.Padding;
      }
      if (right < bounds.Right)
      {
        right -= renderparams.Padding;
      }

      RichTextBlock richText = item.RichText;
      if (!RichTextBlock.IsNullOrEmpty(richText))
      {
        Size size = richText.GetSize(g, renderparams);

        // The text rectangle takes the measured text height, not the bounds height; its width can
        // be zero or negative if the images use up the space.
        var contents = new Rectangle(left, bounds.Top, right - left, size.Height);
        richText.Draw(g, contents, renderparams);
      }
    }

    /// <summary>
    /// Gives the area the text really covers. The x offset comes from the shared image layout, the
    /// width is capped at the measured text width, and the height is the text height. It returns
    /// Empty for empty bounds or empty text.
    /// </summary>
    public static Rectangle GetRichTextRectangle(Graphics g, Rectangle bounds, PresentableItemBlock item,
      RenderParams renderparams, IThemedIconManager themedIconManager)
    {
      if (g == null) throw new ArgumentNullException("g");
      if (item == null) throw new ArgumentNullException("item");
      if (renderparams == null) throw new ArgumentNullException("renderparams");
      if (bounds.IsEmptyArea())
        return Rectangle.Empty;
      if (RichTextBlock.IsNullOrEmpty(item.RichText))
        return Rectangle.Empty;

      bounds = bounds.Normalize();

      int left, right;
      GetTextLeftRight(g, bounds, item, renderparams, themedIconManager, out left, out right);

      var hitRect = new Rectangle(left, bounds.Top, right - left, bounds.Height);

      Size textSize = item.RichText.GetSize(g, renderparams);
      hitRect.Width = Math.Min(hitRect.Width, textSize.Width);
      hitRect = new Rectangle(hitRect.Left, bounds.Top, hitRect.Width, textSize.Height);

      return hitRect;
    }

    /// <summary>
    /// Same as GetRichTextRectangle, except that the height stays the full bounds height instead of
    /// the text height.
    /// </summary>
    public static Rectangle GetTextBounds(Graphics g, Rectangle bounds, PresentableItemBlock item,
      RenderParams renderparams, IThemedIconManager themedIconManager)
    {
      if (g == null) throw new ArgumentNullException("g");
      if (item == null) throw new ArgumentNullException("item");
      if (renderparams == null) throw new ArgumentNullException("renderparams");
      if (bounds.IsEmptyArea())
        return Rectangle.Empty;
      if (RichTextBlock.IsNullOrEmpty(item.RichText))
        return Rectangle.Empty;

      bounds = bounds.Normalize();

      int left, right;
      GetTextLeftRight(g, bounds, item, renderparams, themedIconManager, out left, out right);

      var hitRect = new Rectangle(left, bounds.Top, right - left, bounds.Height);

      Size textSize = item.RichText.GetSize(g, renderparams);
      hitRect.Width = Math.Min(hitRect.Width, textSize.Width);
      return hitRect;
    }

    /// <summary>
    /// Runs the same cursor walk as Render without drawing, and hands back the text's left and
    /// right edges. An unknown placement throws ArgumentOutOfRangeException here, while Render
    /// throws InvalidOperationException.
    /// </summary>
    private static void GetTextLeftRight(Graphics g, Rectangle bounds, PresentableItemBlock item,
      RenderParams renderparams, IThemedIconManager themedIconManager, out int left, out int right)
    {
      left = bounds.Left;
      right = bounds.Right;

      foreach (PresentableItemImage image in item.Images)
      {
        IconId icon = image.Icon;
        Image img = themedIconManager.Icons[icon].CurrentGdipBitmapNotSure();

        switch (image.Placement)
        {
          case ImagePlacement.LEFT:
            if (left > bounds.Left)
            {
              left += renderparams.Padding;
            }

            left += img.Width;
            break;

          case ImagePlacement.RIGHT:
            if (right < bounds.Right)
            {
              right -= renderparams.Padding;
            }
            right -= img.Width;

            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      if (left > bounds.Left)
      {
        left += renderparams.Padding;
      }
      if (right < bounds.Right)
      {
        right -= renderparams.Padding;
      }
    }

    /// <summary>
    /// Returns the PresentableItemImage or the RichTextBlock under hitPoint, or null, and sets
    /// hitRect to the area that was hit. Images are tested first, in collection order, each over
    /// the full bounds height. The padding gaps between them belong to nothing.
    /// </summary>
    public static object HitTest(Graphics g, Point hitPoint, Rectangle bounds, PresentableItemBlock item,
      RenderParams renderparams, IThemedIconManager themedIconManager, out Rectangle hitRect)
    {
      if (g == null) throw new ArgumentNullException("g");
      if (item == null) throw new ArgumentNullException("item");
      if (renderparams == null) throw new ArgumentNullException("renderparams");
      if (bounds.IsEmptyArea())
      {
        hitRect = Rectangle.Empty;
        return null;
      }
      bounds = bounds.Normalize();

      int left = bounds.Left;
      int right = bounds.Right;

      foreach (PresentableItemImage image in item.Images)
      {
        IconId icon = image.Icon;
        Image img = themedIconManager.Icons[icon].CurrentGdipBitmapNotSure();

        switch (image.Placement)
        {
          case ImagePlacement.LEFT:
            if (left > bounds.Left)
            {
              left += renderparams.Padding;
            }

            hitRect = new Rectangle(left, bounds.Top, img.Width, bounds.Height);
            if (hitRect.Contains(hitPoint))
              return image;

            left += img.Width;
            break;

          case ImagePlacement.RIGHT:
            if (right < bounds.Right)
            {
              right -= renderparams.Padding;
            }
            right -= img.Width;

            hitRect = new Rectangle(right, bounds.Top, img.Width, bounds.Height);
            // Testing happens during the walk, so an image is hit-tested as soon as its position
            // is known, and the first match wins.
            if (hitRect.Contains(hitPoint))
              return image;

            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      // reserve space for a padding between the image and the text
      if (left > bounds.Left)
      {
        left += renderparams.Padding;
      }

      if (right < bounds.Right)
      {
        right -= renderparams.Padding;
      }

      if (!RichTextBlock.IsNullOrEmpty(item.RichText))
      {
        // The text is hit-tested against the whole span between the cursors, so a point right of
        // short text still counts; only the reported hitRect is narrowed to the text width.
        hitRect = new Rectangle(left, bounds.Top, right - left, bounds.Height);
        if (hitRect.Contains(hitPoint))
        {
          Size size = item.RichText.GetSize(g, renderparams);
          hitRect.Width = Math.Min(hitRect.Width, size.Width);
          return item.RichText;
        }
      }

      // canot find the object where the point hit in...
      hitRect = Rectangle.Empty;
      return null;
    }

    /// <summary>
    /// Returns the text size grown by every image width, with Padding between same-side images and
    /// between each used side and the text. Height is the maximum of the text and image heights.
    /// With no text, no padding is added beside it: one left and one right image of 16 each measure
    /// 32 wide. A placement other than left or right adds its width but no padding.
    /// </summary>
    public static Size Measure(Graphics g, PresentableItemBlock item, RenderParams renderParams,
      IThemedIconManager themedIconManager)
    {
      if (g == null) throw new ArgumentNullException("g");
      if (item == null) throw new ArgumentNullException("item");
      if (renderParams == null) throw new ArgumentNullException("renderParams");

      // measure the richtext
      var dim = Size.Empty;
      RichTextBlock richText = item.RichText;
      bool haveText = false;
      if (!RichTextBlock.IsNullOrEmpty(richText))
      {
        dim = richText.GetSize(g, renderParams);
        haveText = true;
      }

      // add the width of all the left and right images
      bool left = false;
      bool right = false;
      foreach (PresentableItemImage image in item.Images)
      {
        int padding = 0;
        switch (image.Placement)
        {
          case ImagePlacement.LEFT:
            if (left)
            {
              padding += renderParams.Padding;
            }
            left = true;
            break;

          case ImagePlacement.RIGHT:
            if (right)
            {
              padding += renderParams.Padding;
            }
            right = true;
            break;
        }

        switch (image.Placement)
        {
          case ImagePlacement.LEFT:
            left = true;
            break;

          case ImagePlacement.RIGHT:
            right = true;
            break;
        }


        IconId icon = image.Icon;
        Image img = themedIconManager.Icons[icon].CurrentGdipBitmapNotSure();

        // Image width and any same-side padding are added cumulatively, and the height only grows.
        dim = new Size(dim.Width + img.Width + padding, Math.Max(img.Height, dim.Height));
      }

      // add the width of padding between the image and the text (if there is an image)
      if (left)
      {
        dim = new Size(dim.Width + (haveText ? renderParams.Padding : 0), dim.Height);
      }
      if (right)
      {
        dim = new Size(dim.Width + (haveText ? renderParams.Padding : 0), dim.Height);
      }

      return dim;
    }
  }
}
