/*
 * Renders an EffectOnIconId by fetching the base icon's image from the per-theme cache, or the
 * placeholder when there is none, then applying alpha, monochrome and blur in that order. Each
 * effect runs only when its value differs from the no-effect default. Each one is wrapped so an
 * exception is logged and the image from the previous step is kept. Alpha and blur wrap the image
 * in a new DrawingGroup. Monochrome recolors the brushes of a copied drawing and falls back to
 * rasterizing whatever it cannot recolor.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.Util;
using JetBrains.Util.Colors;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Size = System.Windows.Size;

namespace JetBrains.UI.Icons.EffectsOnIcons
{
  public class EffectOnIconIdOwner : IIconIdOwner
  {
    /// <summary>
    /// Vector images reuse their drawing; other images are wrapped as an ImageDrawing at the origin
    /// at their own size, then grouped with Opacity set to alpha, so 0.5 shows the icon at half
    /// opacity.
    /// </summary>
    private static ImageSource ApplyEffectAlpha([NotNull] ImageSource image, double alpha)
    {
      if (image == null)
        throw new ArgumentNullException("image");
      if (alpha.IsNanOrInf())
        throw new ArgumentOutOfRangeException("alpha", alpha, "The alpha value must be a number.");
      if (alpha < 0 || alpha > 1)
        throw new ArgumentOutOfRangeException("alpha", alpha, "The alpha value must be in the [0..1] range, where 1 means no additional transparency.");

      Drawing drawingOriginal;
      if (image is DrawingImage)
        drawingOriginal = ((DrawingImage)image).Drawing;
      else
        drawingOriginal = new ImageDrawing(image, new Rect(new Point(), image.GetSize()));

      var dgAlphaDim = new DrawingGroup
      {
        Children = {drawingOriginal},
        Opacity = alpha,
      };

      return new DrawingImage(dgAlphaDim).Freezed();
    }

    [NotNull]
    private static ImageSource ApplyEffectBlur([NotNull] ImageSource image, double radius)
    {
      if (image == null)
        throw new ArgumentNullException("image");
      if (radius.IsNanOrInf())
        throw new ArgumentOutOfRangeException("radius", radius, "The blur radius value must be a number.");
      if (radius < 0)
        throw new ArgumentOutOfRangeException("radius", radius, "The blur radius must be nonnegative.");

      Drawing drawingOriginal;
      if (image is DrawingImage)
      {
        // A DrawingImage without a drawing yields the placeholder image instead of a blurred empty
        // group.
        drawingOriginal = ((DrawingImage)image).Drawing;

        // ReSharper disable ConditionIsAlwaysTrueOrFalse
        // ReSharper disable HeuristicUnreachableCode
        if (drawingOriginal == null)
          return IconPlaceholder.IconPlaceholderAvalon;
        // ReSharper restore HeuristicUnreachableCode
        // ReSharper restore ConditionIsAlwaysTrueOrFalse
      }
      else
        drawingOriginal = new ImageDrawing(image, new Rect(new Point(), image.GetSize()));

      // A Gaussian blur with the requested radius is applied to the whole group.
      var dgBlur = new DrawingGroup
      {
        Children = {drawingOriginal},
        BitmapEffect = new BlurBitmapEffect
        {
          Radius = radius,
          KernelType = KernelType.Gaussian,
        },
      };

      return new DrawingImage(dgBlur).Freezed();
    }

    [NotNull]
    private static ImageSource ApplyEffectMonochrome([NotNull] ImageSource image, Color colorMonochrome)
    {
      if (image == null)
        throw new ArgumentNullException("image");

      if (image is DrawingImage)
      {
        var di = (DrawingImage)image;

        // The recoloring below changes brushes in place, so it works on a copy and the cached
        // source drawing stays as it was.
        var drawing = di.Drawing.Clone();

        var fSuccess = ApplyEffectMonochrome_Drawing(drawing, colorMonochrome);
        if (fSuccess)
          return new DrawingImage(drawing).Freezed();
      }

      {
        // Reached when the image is not a DrawingImage or when its drawing could not be fully
        // recolored; the whole image is rasterized and converted as a bitmap.
        var bmpsrc = image.Rasterize();

        var imageMonochrome = ColorManagement.MakeMonochrome(bmpsrc);

        return imageMonochrome.Freezed();
      }
    }

    /// <summary>
    /// Recolors a brush in place and reports whether its kind was handled: solid brushes and every
    /// stop of a gradient brush are converted, and any other brush returns false.
    /// </summary>
    private static bool ApplyEffectMonochrome_Brush([NotNull] Brush brush, Color colorMonochrome)
    {
      if (brush == null)
        throw new ArgumentNullException("brush");

      var solidBrush = brush as SolidColorBrush;
      if (solidBrush != null)
      {
        solidBrush.Color = ColorManagement.MakeMonochrome(solidBrush.Color, colorMonochrome);
        return true;
      }

      var gradientBrush = brush as GradientBrush;
      if (gradientBrush != null)
      {
        foreach (var gs in gradientBrush.GradientStops)
          gs.Color = ColorManagement.MakeMonochrome(gs.Color, colorMonochrome);

        return true;
      }

      return false;
    }

    private static bool ApplyEffectMonochrome_Drawing([NotNull] Drawing drawing, Color colorMonochrome)
    {
      if (drawing == null)
        throw new ArgumentNullException("drawing");

      // A group always reports success, because any child that cannot be recolored is replaced by
      // a rasterized monochrome bitmap placed at the origin at its own size.
      var dg = drawing as DrawingGroup;
      if (dg != null)
      {
        for (var n = 0; n < dg.Children.Count; n++)
        {
          var fSuccess = ApplyEffectMonochrome_Drawing(dg.Children[n], colorMonochrome);
          if (!fSuccess)
          {
            var imageChild = dg.Children[n].Rasterize();
            imageChild = ColorManagement.MakeMonochrome(imageChild);

            dg.Children[n] = new ImageDrawing(imageChild, new Rect(new Point(), imageChild.GetSize()));
          }
        }

        return true;
      }

      var gd = drawing as GeometryDrawing;
      if (gd != null)
      {
        // A missing fill counts as success; when a pen with a brush is present, both the fill and
        // the pen's brush must convert.
        var fSuccess = gd.Brush == null || ApplyEffectMonochrome_Brush(gd.Brush, colorMonochrome);

        if (gd.Pen != null && gd.Pen.Brush != null)
          fSuccess &= ApplyEffectMonochrome_Brush(gd.Pen.Brush, colorMonochrome);

        return fSuccess;
      }

      var grd = drawing as GlyphRunDrawing;
      if (grd != null)
        return ApplyEffectMonochrome_Brush(grd.ForegroundBrush, colorMonochrome);

      // Drawing kinds not handled above, such as image drawings, return false so the caller
      // rasterizes them.
      return false;
    }

    ImageSource IIconIdOwner.TryGetImage(IconId iconidRaw, IconTheme theme, IThemedIconManagerPerThemeCache themedIconManagerPerThemeCache, OnError onerror)
    {
      var iconid = (EffectOnIconId)iconidRaw;

      // A missing base image is replaced by the placeholder, so the effects still have something
      // to work on.
      var imageCore = themedIconManagerPerThemeCache.TryGetIconImageSource(iconid.BaseIcon) ?? IconPlaceholder.IconPlaceholderAvalon;

      // Alpha exactly 1 means no added transparency and skips the step, as does a value within
      // double.Epsilon of 1.
      if (iconid.Alpha != 1 && Math.Abs(iconid.Alpha - 1) > double.Epsilon)
      {
        try
        {
          imageCore = ApplyEffectAlpha(imageCore, iconid.Alpha);
        }
        catch (Exception exception)
        {
          Logger.LogException(exception);
        }
      }

      // Monochrome runs after alpha, so it recolors inside the opacity group and the opacity
      // setting is kept.
      if (iconid.MonochromeColor != null)
      {
        try
        {
          imageCore = ApplyEffectMonochrome(imageCore, iconid.MonochromeColor.Value);
        }
        catch (Exception exception)
        {
          Logger.LogException(exception);
        }
      }

      // Blur runs last, so it softens the already dimmed and recolored result.
      if (iconid.BlurRadius != 0 && Math.Abs(iconid.BlurRadius - 0) > double.Epsilon)
      {
        try
        {
          imageCore = ApplyEffectBlur(imageCore, iconid.BlurRadius);
        }
        catch (Exception exception)
        {
          Logger.LogException(exception);
        }
      }

      return imageCore;
    }

    Type IIconIdOwner.IconIdType
    {
      get
      {
        return typeof(EffectOnIconId);
      }
    }
  }
}
