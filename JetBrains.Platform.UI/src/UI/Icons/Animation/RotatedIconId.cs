/*
 * Describes an icon shown spinning about its center, built on one static icon. WPF consumers can
 * apply the shared AnimatedRenderTransform. GDI+ consumers ask GdipBitmapFrames for a pre-rendered
 * bitmap of the nearest of 32 rotation steps. Frames are rendered once per icon, theme and
 * resolution kind, then held in per-thread caches that are discarded when the current icon theme
 * changes. Equality, hashing and ordering all defer to the static icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.UI.CrossFramework;
using JetBrains.Util.Special;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.UI.Icons.Animation
{
  public class RotatedIconId : AnimatedIconId
  {
    [NotNull]
    public readonly IconId StaticIcon;

    /// <summary>
    /// One full turn per second, repeated forever; left unfrozen, as WPF cannot freeze an animated transform.
    /// </summary>
    public static readonly Transform AnimatedRenderTransform
      = new RotateTransform()
        .With(
          tr =>
            {
              tr.BeginAnimation(
                RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
                  {
                    RepeatBehavior = RepeatBehavior.Forever,
                  });
            });

    public RotatedIconId([NotNull] IconId iconidStatic)
    {
      if (iconidStatic == null)
        throw new ArgumentNullException("iconidStatic");
      if (iconidStatic is AnimatedIconId)
        throw new ArgumentOutOfRangeException("iconidStatic", iconidStatic,
                                              "Rotation currently can only be applied to a static icon. Other animated icons are not supported as an underlying image.");

      this.StaticIcon = iconidStatic;
    }

    public static class GdipBitmapFrames
    {
      /// <summary>
      /// Rotation steps per turn, so adjacent frames are 360/32 = 11.25 degrees apart.
      /// </summary>
      private static readonly int FrameCount = 32;

      /// <summary>
      /// Per-thread caches. A holds the theme the frames were drawn for, and B maps each rotated id
      /// to its frames. One cache serves 96 dpi requests and the other serves every other
      /// resolution.
      /// </summary>
      [ThreadStatic, CanBeNull]
      private static JetTuple<IconTheme, System.Collections.Generic.IDictionary<IconId, System.Drawing.Bitmap[]>> myFrameCache96;

      [ThreadStatic, CanBeNull]
      private static JetTuple<IconTheme, System.Collections.Generic.IDictionary<IconId, System.Drawing.Bitmap[]>> myFrameCacheScreenDpi;

      [NotNull]
      public static System.Drawing.Bitmap GetAnimationFrameGdipBitmap([NotNull] RotatedIconId id, double fFramePercentage, [NotNull] IThemedIconManager themedIconManager, RasterizationResolution resolution)
      {
        if (id == null) throw new ArgumentNullException("id");
        if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");
        try
        {
          // Folds any value into one turn by dropping the sign and whole turns, then rounds to the
          // nearest frame. 1.3 becomes 0.3, 0.3*32 = 9.6, frame 10. 0.99 rounds to 32, which the
          // modulo wraps to frame 0. -0.25 maps like 0.25 to frame 8.
          fFramePercentage = Math.Abs(fFramePercentage);
          fFramePercentage -= Math.Floor(fFramePercentage);
          var nFrameIndex = Math.Abs((int) Math.Round(fFramePercentage*FrameCount));
          nFrameIndex = nFrameIndex%FrameCount;

          System.Drawing.Bitmap[] arrFrames;
          arrFrames = EnsureFramesFor(id, themedIconManager, resolution);

          return arrFrames[nFrameIndex];
        }
        catch (Exception ex)
        {
          // A failure is logged and answered with the placeholder bitmap instead of propagating.
          Logger.LogException(ex);
          return IconPlaceholder.IconPlaceholderGdip;
        }
      }

      [NotNull]
      private static System.Drawing.Bitmap[] EnsureFramesFor([NotNull] RotatedIconId id, [NotNull] IThemedIconManager themedIconManager,
                                                             RasterizationResolution resolution)
      {
        if (id == null)
          throw new ArgumentNullException("id");
        if (themedIconManager == null)
          throw new ArgumentNullException("themedIconManager");

        System.Collections.Generic.IDictionary<IconId, System.Drawing.Bitmap[]> frameCache;

        switch (resolution)
        {
          case RasterizationResolution.DeviceIndependent96dpi:
            // A cache built for another theme is dropped and rebuilt empty, so frames never
            // outlive the theme they were drawn with.
            if (myFrameCache96 != null && myFrameCache96.A != themedIconManager.CurrentIconTheme.Value)
              myFrameCache96 = null;
            frameCache = (myFrameCache96 ?? (myFrameCache96 = new JetTuple<IconTheme, System.Collections.Generic.IDictionary<IconId, System.Drawing.Bitmap[]>>(themedIconManager.CurrentIconTheme.Value, new System.Collections.Generic.Dictionary<IconId, System.Drawing.Bitmap[]>()))).B;
            break;
          default:
            if (myFrameCacheScreenDpi != null && myFrameCacheScreenDpi.A != themedIconManager.CurrentIconTheme.Value)
              myFrameCacheScreenDpi = null;
            frameCache = (myFrameCacheScreenDpi ?? (myFrameCacheScreenDpi = new JetTuple<IconTheme, System.Collections.Generic.IDictionary<IconId, System.Drawing.Bitmap[]>>(themedIconManager.CurrentIconTheme.Value, new System.Collections.Generic.Dictionary<IconId, System.Drawing.Bitmap[]>()))).B;
            break;
        }

        // Lookup uses RotatedIconId equality, which compares static icons, so separate instances
        // over the same icon share one frame array.
        var arrFrames = frameCache.TryGetValue(id);

        if (arrFrames == null)
          frameCache[id] = arrFrames = EnsureFramesFor_FillFrames(id, themedIconManager, resolution);

        return arrFrames;
      }

      [NotNull]
      private static System.Drawing.Bitmap[] EnsureFramesFor_FillFrames([NotNull] RotatedIconId id, [NotNull] IThemedIconManager themedIconManager,
                                                                        RasterizationResolution resolution)
      {
        if (id == null)
          throw new ArgumentNullException("id");
        if (themedIconManager == null)
          throw new ArgumentNullException("themedIconManager");

        // Slots start null; the catch block relies on that to fill only the frames not rendered
        // before a failure.
        var theArray = new System.Drawing.Bitmap[FrameCount];

        try
        {
          var theIconImageSource = themedIconManager.Icons[id].CurrentImageSource;

          var dpiResolution = resolution.ToDpi();

          // Pixel size of the icon at the target resolution, used as the bitmap size and converted
          // to device-independent units for layout.
          var sizeWf = (SIZE)theIconImageSource.GetSize().ToWinFormsSizeRounded(dpiResolution);

          var rotTransform = new RotateTransform();

          // The centered transform origin makes each rotation turn about the icon's middle rather
          // than its top-left corner.
          var theImage = new Image
            {
              Source = theIconImageSource,
              RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
              RenderTransform = rotTransform,
            };

          // Layout works in device-independent units. For example, a 24-pixel icon at 144 dpi is
          // 24*96/144 = 16 units, which the bitmap's dpi scales back to 24 pixels.
          Size desiredSizeDip = new Size(sizeWf.cx * 96.0 / dpiResolution.DpiX, sizeWf.cy * 96.0 / dpiResolution.DpiY);

          // The Image is in no visual tree, so Measure and Arrange are run by hand; without them
          // it has no size to render.
          theImage.Measure(desiredSizeDip);
          theImage.Arrange(new Rect(new System.Windows.Point(0, 0), desiredSizeDip));

          var theBitmap = new RenderTargetBitmap(sizeWf.cx, sizeWf.cy, dpiResolution.DpiX, dpiResolution.DpiY, System.Windows.Media.PixelFormats.Pbgra32);

          for (int i = 0; i < FrameCount; i++)
          {
            // One render target serves every frame. Clearing first is needed because Render draws
            // over whatever the target already holds.
            theBitmap.Clear();
            // Frame i is drawn at i*11.25 degrees; for example, frame 8 is drawn at 90.
            rotTransform.Angle = 360.0/FrameCount*i;
            theBitmap.Render(theImage);
            theArray[i] = theBitmap.ToGdiPlusBitmap();
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
          // Frames already rendered are kept and the rest become placeholders. The array is still
          // cached by EnsureFramesFor, so those placeholders stay until the theme changes.
          for (int i = 0; i < theArray.Length; i++)
            if (theArray[i] == null)
              theArray[i] = IconPlaceholder.IconPlaceholderGdip;
        }

        return theArray;
      }
    }

    #region overrides

    /// <summary>
    /// Against any other IconId type, ordering is an ordinal comparison of type names, with null
    /// treated as an empty name. Two rotated ids order as their static icons do.
    /// </summary>
    public override int CompareTo(IconId otherRaw)
    {
      var other = otherRaw as RotatedIconId;
      if (other == null)
        return string.Compare(this.GetType().Name, (otherRaw != null) ? otherRaw.GetType().Name : "", StringComparison.Ordinal);
      return this.StaticIcon.CompareTo(other.StaticIcon);
    }

    public override bool Equals(IconId otherRaw)
    {
      if (ReferenceEquals(null, otherRaw))
        return false;
      if (ReferenceEquals(this, otherRaw))
        return true;
      var other = otherRaw as RotatedIconId;
      if (other == null)
        return false;
      // Equality and GetHashCodeCore both rest on StaticIcon alone, so they stay consistent with
      // each other.
      return this.StaticIcon.Equals(other.StaticIcon);
    }

    protected override int GetHashCodeCore()
    {
      return this.StaticIcon.GetHashCode();
    }

    protected override string ToStringCore()
    {
      return "Rotated " + this.StaticIcon;
    }

    #endregion
  }
}
