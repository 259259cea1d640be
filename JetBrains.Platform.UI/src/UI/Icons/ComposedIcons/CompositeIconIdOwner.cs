/*
 * Builds one image by stacking the images of several part icons, each fetched from the per-theme
 * cache, in part order so later parts paint over earlier ones. Vector parts are unpacked into
 * drawings and shifted so their bounds start at the origin. Bitmap parts are placed at the origin
 * at their own size. An id with no parts yields an empty DrawingImage.
 */
using System;
using System.Windows;
using System.Windows.Media;
using JetBrains.UI.Avalon;
using JetBrains.Util;

namespace JetBrains.UI.Icons.ComposedIcons
{
  // Combines multiple icons into a single icon.
  public class CompositeIconIdOwner : IIconIdOwner
  {
    Type IIconIdOwner.IconIdType
    {
      get
      {
        return typeof(CompositeIconId);
      }
    }

    ImageSource IIconIdOwner.TryGetImage(IconId iconidRaw, IconTheme theme,
      IThemedIconManagerPerThemeCache themedIconManagerPerThemeCache, OnError onerror)
    {
      var iconid = (CompositeIconId)iconidRaw;

      var paIconIds = iconid.Parts;

      if (paIconIds.Length == 0)
        return new DrawingImage();

      var paisIconImages = new ImageSource[paIconIds.Length];
      var fAllIconsAreGdip = true;
      // Fetches every part's image from the cache before any drawing is assembled.
      for (var n = paIconIds.Length - 1; n >= 0; n--)
      {
        paisIconImages[n] = themedIconManagerPerThemeCache.GetIconImageSource(paIconIds[n]);
        fAllIconsAreGdip &= paisIconImages[n] is DrawingImage;
      }

      var dgcFinal = new DrawingGroup();
      var dgcItemGroup = new DrawingGroup();
      for (var n = 0; n < paisIconImages.Length; n++)
      {
        var di = paisIconImages[n] as DrawingImage;
        Drawing drawingItem = di != null ? di.Drawing : null;

        if (drawingItem != null)
        {
          dgcItemGroup.Children.Clear();
          var groupItem = drawingItem as DrawingGroup;
          if (groupItem != null)
          {
            var fIsGroupedItem = false;
            var enumerator = groupItem.GetLocalValueEnumerator();
            while (enumerator.MoveNext())
            {
              // A group with any local value besides Children, for example a Transform or Opacity,
              // must stay intact or that setting would be lost; a group with only children is
              // flattened into them.
              if (enumerator.Current.Property != DrawingGroup.ChildrenProperty)
              {
                fIsGroupedItem = true;
                break;
              }
            }

            if (fIsGroupedItem)
              dgcItemGroup.Children.Add(groupItem);
            else
              dgcItemGroup.Children.AddRange(groupItem.Children);
          }
          else
            dgcItemGroup.Children.Add(drawingItem);

          // Position the icon.
          var offset = dgcItemGroup.Bounds.Location;
          // Moves the part so its bounds start at the origin: bounds starting at (2, 3) get a
          // TranslateTransform of (-2, -3).
          if (offset != new Point(0, 0))
          {
            var dgcPositioned = new DrawingGroup();
            dgcPositioned.Children.AddRange(dgcItemGroup.Children);
            dgcPositioned.Transform = new TranslateTransform(-offset.X, -offset.Y);
            dgcFinal.Children.Add(dgcPositioned);
          }
          else
            dgcFinal.Children.AddRange(dgcItemGroup.Children);
        }
        else
        {
          var imageSource = paisIconImages[n];
          // Non-vector images are drawn at the origin with their own width and height.
          dgcFinal.Children.Add(new ImageDrawing(imageSource, new Rect(0, 0, imageSource.Width, imageSource.Height)));
        }
      }

      return new DrawingImage(dgcFinal).Freezed();
    }
  }
}
