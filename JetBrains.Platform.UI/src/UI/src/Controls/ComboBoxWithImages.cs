using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.UI.src.Controls
{
  /// <summary>
  /// Combo box with icons near its items. It uses owner draw with
  /// insettable padding.
  /// </summary>
  public class ComboBoxWithImages : ComboBox
  {
    /// <summary>
    /// Images are keyed by the item object itself, so lookups rely on the item's Equals and
    /// GetHashCode.
    /// </summary>
    private readonly Dictionary<object, Image> myImages = new Dictionary<object, Image>();

    /// <summary>
    /// Margin between items' top and bottom and their text.
    /// </summary>
    public int VerticalPadding { get; set; }

    /// <summary>
    /// Margin between items' left and right and their image.
    /// </summary>
    public int HorizontalPadding { get; set; }

    /// <summary>
    /// Margin between their text and their image.
    /// </summary>
    public int ImageTextMargin { get; set; }

    public Image GetItemImage(object item)
    {
      if (item == null)
        return null;
      Image result;
      return myImages.TryGetValue(item, out result) ? result : null;
    }

    public void SetItemImage(object item, Image image)
    {
      // Remove before Add replaces any existing image instead of throwing on a duplicate key. A
      // null item throws, because Dictionary rejects null keys.
      myImages.Remove(item);
      myImages.Add(item, image);
    }


    private static int RoundUp(float f)
    {
      // Adding .5 before rounding pushes fractions up. For example, 12.1 becomes 13.
      return (int) Math.Round(f + .5);
    }

    public ComboBoxWithImages()
    {
      HorizontalPadding = 1;
      VerticalPadding = 1;
      ImageTextMargin = 2;

      // Variable owner draw makes the box raise MeasureItem for each item, so rows can differ in
      // height.
      DrawMode = DrawMode.OwnerDrawVariable;

      MeasureItem += (sender, args) =>
                       {
                         // calculate height
                         int height = 2 * VerticalPadding;
                         int width = 2 * HorizontalPadding;
                         // get the indexed item and its corresponding image (if any)
                         int index = args.Index;
                         // An index outside the items gets only the padding: 2x2 with the default
                         // values.
                         if (index >= 0 && index < Items.Count)
                         {
                           var item = Items[index];
                           var text = item.ToString();
                           var img = GetItemImage(item);
                           var textSize = args.Graphics.MeasureString(text, Font);
                           if (img == null)
                           {
                             height += RoundUp(textSize.Height);
                             width += RoundUp(textSize.Width);
                           }
                           else
                           {
                             // Row height is the taller of image and text plus padding. A 16 px
                             // icon beside 13.6 px text gives 16 + 2 = 18.
                             height += RoundUp(Math.Max(img.Height, textSize.Height));
                             width += RoundUp(img.Width + ImageTextMargin + textSize.Width);
                           }
                         }

                         args.ItemHeight = height;
                         args.ItemWidth = width;
                       };
      DrawItem += (sender, e) =>
                    {
                      // set background & border
                      e.DrawBackground();
                      e.DrawFocusRectangle();

                      int index = e.Index;
                      if (index >= 0 && index < Items.Count)
                      {
                        // get the indexed item and its corresponding image (if any)
                        int shiftX = 0;
                        Image img = GetItemImage(Items[index]);
                        if (img != null)
                        {
                          e.Graphics.DrawImage(img, e.Bounds.Left + HorizontalPadding,
                                               e.Bounds.Top + VerticalPadding + (e.Bounds.Height - img.Height) / 2);
                          // Text starts after the image and margin. With a 16 px icon and the
                          // default margin, that is 18 px further right.
                          shiftX = img.Width + ImageTextMargin;
                        }

                        // calculate text properties
                        using (var brush = new SolidBrush(e.ForeColor))
                        using (var stringFormat = new StringFormat())
                        {
                          // set text alignment, baseline cut off seem to be default
                          stringFormat.LineAlignment = StringAlignment.Center;
                          stringFormat.Alignment = StringAlignment.Near;

                          // compute text position and size
                          string text = Items[index].ToString();
                          SizeF size = e.Graphics.MeasureString(text, Font);
                          Rectangle bounds =
                            new Rectangle(new Point(e.Bounds.Left + HorizontalPadding + shiftX,
                                                    (int) (e.Bounds.Top + VerticalPadding + (e.Bounds.Height - size.Height) / 2)),
                                          new Size(RoundUp(size.Width), RoundUp(size.Height)));
                          // draw text
                          e.Graphics.DrawString(text, Font, brush, bounds, stringFormat);
                        }
                      }
                    };
    }
  }
}
