/*
 * Draws a drop shadow in its own native window for a popup whose outline is one rectangle or two
 * stacked ones. Callers set Location and Rectangles, or call Adjust. OptimizeRectangles
 * normalizes, merges and checks the rectangles. Update then sizes the window to their extent plus
 * ShadowThickness and, through Helpers.ShowLayered, paints strips and corners along the right and
 * bottom edges from static bitmaps built from the alpha tables. The window is created on the first
 * non-empty Update, destroyed when the shape is empty or the lifetime ends, and shown or hidden
 * through IsVisible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.UI.Options.Helpers;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
  public class Shadoof : NativeWindow
  {
    /// <summary>
    /// Alpha values for the shadow corner, all black, fading from 48 in one corner to 2 in the
    /// opposite one. CreateBitmaps requires it to be ShadowThickness square and rotates copies of
    /// it for the other corners.
    /// </summary>
    protected static readonly int[,] myColorsShadowCorner = new[,]
      {
        {Color.FromArgb(48, 0, 0, 0).ToArgb(), Color.FromArgb(36, 0, 0, 0).ToArgb(), Color.FromArgb(24, 0, 0, 0).ToArgb(), Color.FromArgb(12, 0, 0, 0).ToArgb()},
        {Color.FromArgb(36, 0, 0, 0).ToArgb(), Color.FromArgb(26, 0, 0, 0).ToArgb(), Color.FromArgb(18, 0, 0, 0).ToArgb(), Color.FromArgb( 8, 0, 0, 0).ToArgb()},
        {Color.FromArgb(24, 0, 0, 0).ToArgb(), Color.FromArgb(18, 0, 0, 0).ToArgb(), Color.FromArgb(12, 0, 0, 0).ToArgb(), Color.FromArgb( 6, 0, 0, 0).ToArgb()},
        {Color.FromArgb(12, 0, 0, 0).ToArgb(), Color.FromArgb( 8, 0, 0, 0).ToArgb(), Color.FromArgb( 6, 0, 0, 0).ToArgb(), Color.FromArgb( 2, 0, 0, 0).ToArgb()}
      };
    /// <summary>
    /// One-row alpha ramp of black (60, 45, 30, 15). Its length defines ShadowThickness, and it is
    /// the tile for both straight shadow strips.
    /// </summary>
    protected static readonly int[,] myColorsShadowLine = new[,]
      {
        {Color.FromArgb(60, 0, 0, 0).ToArgb(), Color.FromArgb(45, 0, 0, 0).ToArgb(), Color.FromArgb(30, 0, 0, 0).ToArgb(), Color.FromArgb(15, 0, 0, 0).ToArgb()}
      };
    /// <summary>
    /// Static and built lazily by CreateBitmaps, so all instances share one set. There is no
    /// left-top corner because every drawing method shades only right and bottom edges.
    /// </summary>
    protected static Bitmap myBmpShadowCornerLeftBottom, myBmpShadowCornerRightBottom, myBmpShadowCornerRightTop;
    protected static Bitmap myBmpShadowHorizontal, myBmpShadowVertical;
    private readonly Lifetime myLifetime;
    protected Point myLocation = Point.Empty;
    /// <summary>
    /// Outline in window coordinates: Update sizes the window from (0,0) to the furthest right and
    /// bottom of these and places it at Location. SetRectangles replaces it with an optimized copy.
    /// </summary>
    protected List<Rectangle> myRects = new List<Rectangle>();
    /// <summary>
    /// Adjust fires UpdateRequested, which the constructor flows deferred into UpdateRequired;
    /// UpdateRequired's handler is Update.
    /// </summary>
    private readonly SimpleSignal UpdateRequested;
    private readonly SimpleSignal UpdateRequired;

    public readonly Property<bool> IsVisible = new Property<bool>("IsVisible", true);

    public Shadoof([NotNull] Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myLifetime = lifetime.AssertEverTerminated("Shadoof");

      UpdateRequired = new SimpleSignal(lifetime, "UpdateRequired");
      UpdateRequested = new SimpleSignal(lifetime, "UpdateRequested");

      UpdateRequested.FlowDeferredInto(lifetime, UpdateRequired);
      UpdateRequired.Advise(lifetime, Update);

      // Destroys the native window on lifetime end if one exists; Update also checks IsTerminated,
      // so late signals draw nothing.
      lifetime.AddAction(() =>
        {
          if (Handle != IntPtr.Zero)
            DestroyHandle();
        });

      // Visibility changes only show or hide an existing window, without moving, resizing,
      // activating or reordering it. Before the first drawing Update there is no handle, and
      // CheckCreateWindow sets IsVisible to true when it creates one.
      IsVisible.Change.Advise_RaisingFront(lifetime, () =>
        {
          if (Handle != IntPtr.Zero)
            Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SetWindowPosFlags.ShowWindow | SetWindowPosFlags.IgnoreSize | SetWindowPosFlags.IgnoreMove | SetWindowPosFlags.DoNotActivate | SetWindowPosFlags.IgnoreZOrder | SetWindowPosFlags.NoOwnerZOrder);
        });
      IsVisible.Change.Advise_FallingFront(lifetime, () =>
        {
          if (Handle != IntPtr.Zero)
            Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SetWindowPosFlags.HideWindow | SetWindowPosFlags.DoNotActivate | SetWindowPosFlags.IgnoreSize | SetWindowPosFlags.IgnoreMove | SetWindowPosFlags.IgnoreZOrder | SetWindowPosFlags.NoOwnerZOrder);
        });

      if (JetPopupMenu.OptionTrace)
        IsVisible.LogChanges(lifetime, this);
    }

    /// <summary>
    /// Length of the line ramp (4). Every strip, every corner and the extra window margin use it.
    /// </summary>
    public static int ShadowThickness
    {
      get { return myColorsShadowLine.GetLength(1); }
    }

    public Point Location
    {
      get { return myLocation; }
      set
      {
        myLifetime.AssertIsAlive();
        // Redraws at once, and only when the value actually changed.
        if (SetLocation(value))
          Update();
      }
    }

    public List<Rectangle> Rectangles
    {
      get { return myRects; }
      set
      {
        myLifetime.AssertIsAlive();
        if (SetRectangles(value))
          Update();
      }
    }

    /// <summary>
    /// Compound |= runs both setters even after the first returns true. If either changed, the
    /// redraw goes through the deferred UpdateRequested signal instead of running inline as the
    /// property setters do.
    /// </summary>
    public void Adjust(Point location, List<Rectangle> rects)
    {
      var res = false;
      res |= SetLocation(location);
      res |= SetRectangles(rects);
      if (res)
        UpdateRequested.Fire();
    }

    protected static void AttachShadowHorizontal(Graphics g, Rectangle bounds)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      if (!bounds.IsNormalized())
        throw new InvalidOperationException(String.Format("The rectangle {0} is not normalized.", bounds));

      // The strip must be exactly as high as the shadow, as produced by Attach(DockStyle.Bottom,
      // ShadowThickness).
      if (bounds.Height != ShadowThickness)
        throw new InvalidOperationException(String.Format("The horizontal shadow height is {0} instead of {1}.", bounds.Height, ShadowThickness));

      if (bounds.IsCollapsed())
        return;

      // Three Dock calls carve the same bounds in turn. The first ShadowThickness pixels are
      // discarded and stay unpainted, the next take the corner image, and the rest gets tiled
      // fill. For example, a 100x4 strip at x=0 gets its corner at 4..8 and fill at 8..100.
      Rects.Dock(ref bounds, DockStyle.Left, ShadowThickness);

      var rectCorner = Rects.Dock(ref bounds, DockStyle.Left, ShadowThickness);
      var rectFill = Rects.Dock(ref bounds, DockStyle.Fill, 0);

      g.DrawImage(myBmpShadowCornerLeftBottom, rectCorner);
      FillShadowHorizontal(g, rectFill);
    }

    protected static void AttachShadowVertical(Graphics g, Rectangle bounds)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      if (!bounds.IsNormalized())
        throw new InvalidOperationException(String.Format("The rectangle {0} is not normalized.", bounds));

      if (bounds.Width != ShadowThickness)
        throw new InvalidOperationException(String.Format("The vertical shadow width is {0} instead of {1}.", bounds.Width, ShadowThickness));

      if (bounds.IsCollapsed())
        return;

      // The same scheme as the horizontal strip along the vertical axis: the top ShadowThickness
      // pixels stay empty, then comes the right-top corner, then fill downward.
      Rects.Dock(ref bounds, DockStyle.Top, ShadowThickness);

      var rectCorner = Rects.Dock(ref bounds, DockStyle.Top, ShadowThickness);
      var rectFill = Rects.Dock(ref bounds, DockStyle.Fill, 0);

      g.DrawImage(myBmpShadowCornerRightTop, rectCorner);
      FillShadowVertical(g, rectFill);
    }

    protected static void CreateBitmaps()
    {
      var zSize = new Size(ShadowThickness, 1);
      var zSizeCorner = new Size(ShadowThickness, ShadowThickness);

      var sizeData = new Size(myColorsShadowLine.GetLength(1), myColorsShadowLine.GetLength(0));
      var sizeDataCorner = new Size(myColorsShadowCorner.GetLength(1), myColorsShadowCorner.GetLength(0));

      // The tables must match the sizes the drawing code assumes: line data ShadowThickness wide
      // and one row high, corner data ShadowThickness square.
      if (zSize != sizeData || zSizeCorner != sizeDataCorner)
        throw new InvalidOperationException(String.Format("The shadow sizes don't agree. Linear: {0}, Corner: {1}, LinearData: {2}, CornerData: {3}.", zSize, zSizeCorner, sizeData, sizeDataCorner));

      // The vertical tile is the ramp as is. The horizontal tile is the same ramp turned a quarter
      // so it tiles along a horizontal strip.
      if (myBmpShadowVertical == null)
        myBmpShadowVertical = Helpers.CreateBitmap(myColorsShadowLine);
      if (myBmpShadowHorizontal == null)
      {
        myBmpShadowHorizontal = Helpers.CreateBitmap(myColorsShadowLine);
        myBmpShadowHorizontal.RotateFlip(RotateFlipType.Rotate90FlipNone);
      }

      // All three corners come from one table: right-bottom unrotated, right-top rotated 270
      // degrees, left-bottom rotated 90.
      if (myBmpShadowCornerRightBottom == null)
        myBmpShadowCornerRightBottom = Helpers.CreateBitmap(myColorsShadowCorner);
      if (myBmpShadowCornerRightTop == null)
      {
        myBmpShadowCornerRightTop = Helpers.CreateBitmap(myColorsShadowCorner);
        myBmpShadowCornerRightTop.RotateFlip(RotateFlipType.Rotate270FlipNone);
      }
      if (myBmpShadowCornerLeftBottom == null)
      {
        myBmpShadowCornerLeftBottom = Helpers.CreateBitmap(myColorsShadowCorner);
        myBmpShadowCornerLeftBottom.RotateFlip(RotateFlipType.Rotate90FlipNone);
      }
    }

    protected static void FillShadowHorizontal(Graphics g, Rectangle bounds)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      if (bounds.IsCollapsed())
        return;

      // Drawing at Point.Empty under an origin pushed to bounds.Location anchors the texture
      // tiling at the strip's own corner, so the ramp lines up wherever the strip sits.
      using (g.PushOrigin(bounds.Location))
      using (Brush br = new TextureBrush(myBmpShadowHorizontal))
        g.FillRectangle(br, new Rectangle(Point.Empty, bounds.Size));
    }

    protected static void FillShadowVertical(Graphics g, Rectangle bounds)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      if (bounds.IsCollapsed())
        return;

      using (g.PushOrigin(bounds.Location))
      using (Brush br = new TextureBrush(myBmpShadowVertical))
        g.FillRectangle(br, new Rectangle(Point.Empty, bounds.Size));
    }

    /// <summary>
    /// Normalizes the list in place. It drops zero-height rects, sorts by Y and requires each top
    /// to equal the previous bottom. Neighbours with equal Left and Right are merged, and more than
    /// two results throw. For example, (0,0,100,20), (0,20,100,30), (0,50,60,10) become
    /// (0,0,100,50) and (0,50,60,10).
    /// </summary>
    protected static void OptimizeRectangles(List<Rectangle> rects)
    {
      if (rects == null)
        throw new ArgumentNullException("rects");

      if (rects.Count == 0)
        return;

      // Walking backward keeps RemoveAt from shifting entries not yet checked.
      for (var ixLast = rects.Count - 1; ixLast >= 0; ixLast--)
      {
        if (!rects[ixLast].IsNormalized())
          throw new InvalidOperationException(String.Format("The rectangle {0} is not normalized.", rects[ixLast]));

        if (rects[ixLast].Height == 0)
          rects.RemoveAt(ixLast);
      }

      rects.Sort((x, y) => x.Y - y.Y);

      // Every rectangle may have had zero height, which leaves an empty set.
      if (rects.Count == 0)
        return;

      var rectLast = rects[0];
      var bottomY = rectLast.Bottom;

      for (var ixPart = 1; ixPart < rects.Count; ixPart++)
      {
        var rect = rects[ixPart];

        if (rect.Top != bottomY)
          throw new InvalidOperationException(String.Format("There is a gap between the parts, the current rectangle is {0}, but its top is expected to be at {1}.", rects[ixPart], bottomY));

        bottomY = rects[ixPart].Bottom;

        // A merge extends the previous rect down and removes this one. Stepping ixPart back makes
        // the loop revisit the same index, which now holds the next rect.
        if (rects[ixPart].Left == rects[ixPart - 1].Left && rects[ixPart].Right == rects[ixPart - 1].Right)
        {
          rects[ixPart - 1] = rects[ixPart - 1].SetBottom(rects[ixPart].Bottom);
          rects.RemoveAt(ixPart);
          ixPart--;
        }
      }

      if (rects.Count == 0)
        throw new InvalidOperationException(String.Format("Whoops, merged all the rects out."));

      if (rects.Count > 2)
      {
        var sb = new StringBuilder();
        sb.AppendLine();
        for (var ii = 0; ii < rects.Count; ii++)
        {
          sb.AppendFormat("Rect #{0}: {1}.", ii + 1, rects[ii]);
          sb.AppendLine();
        }

        throw new InvalidOperationException(String.Format("No more than two rects supported, but found {0} of them. {1}", rects.Count, sb));
      }
    }

    /// <summary>
    /// Shades where the upper rect sits on the lower one: the left part handles the upper's bottom
    /// edge overhanging left of the lower, the right part handles both right edges.
    /// </summary>
    protected static void Update_Multiple_Junction(Graphics g, Rectangle rectUpper, Rectangle rectLower)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      if (!rectUpper.IsNormalized())
        throw new InvalidOperationException(String.Format("The upper rect {0} is not normalized.", rectUpper));

      if (!rectLower.IsNormalized())
        throw new InvalidOperationException(String.Format("The lower rect {0} is not normalized.", rectLower));

      if (rectUpper.Bottom != rectLower.Top)
        throw new InvalidOperationException(String.Format("The rects {0} and {1} are not touching vertically.", rectUpper, rectLower));
      if (rectUpper.Left > rectLower.Right && rectUpper.Right < rectLower.Left)
        throw new InvalidOperationException(String.Format("The rects {0} and {1} are not touching horizontally.", rectUpper, rectLower));

      Update_Multiple_Junction_Left(g, rectUpper, rectLower);
      Update_Multiple_Junction_Right(g, rectUpper, rectLower);
    }

    protected static void Update_Multiple_Junction_Left(Graphics g, Rectangle rectUpper, Rectangle rectLower)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      // Part of the upper's bottom edge is exposed only when the upper rect starts further left.
      // That part is a strip under it, cut off at rectLower.Left.
      if (rectUpper.Left >= rectLower.Left)
        return;

      var rectShadow = rectUpper.Attach(DockStyle.Bottom, ShadowThickness).SetRight(rectLower.Left);
      AttachShadowHorizontal(g, rectShadow);
    }

    protected static void Update_Multiple_Junction_Right(Graphics g, Rectangle rectUpper, Rectangle rectLower)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      // With equal right edges, one vertical strip runs from the upper's top to the lower's
      // bottom, giving a single top corner.
      if (rectUpper.Right == rectLower.Right)
      {
        var rectShadowUpper = rectUpper.Attach(DockStyle.Right, ShadowThickness).SetBottom(rectLower.Bottom);
        AttachShadowVertical(g, rectShadowUpper);
      }
      else if (rectUpper.Right < rectLower.Right)
      {
        // When the lower rect sticks out to the right, each rect gets its own strip with its own
        // top corner; the lower one starts where it emerges below the upper.
        AttachShadowVertical(g, rectUpper.Attach(DockStyle.Right, ShadowThickness));
        AttachShadowVertical(g, rectLower.Attach(DockStyle.Right, ShadowThickness));
      }
      else
      {
        // When the upper rect sticks out, its strip ends in a right-bottom corner. The lower's
        // right strip is plain fill with no corner, and plain fill runs under the overhang from
        // rectLower.Right.
        AttachShadowVertical(g, rectUpper.Attach(DockStyle.Right, ShadowThickness));
        g.DrawImage(myBmpShadowCornerRightBottom, rectUpper.Attach(DockStyle.Right, ShadowThickness).Attach(DockStyle.Bottom, ShadowThickness));
        FillShadowVertical(g, rectLower.Attach(DockStyle.Right, ShadowThickness));

        FillShadowHorizontal(g, rectUpper.Attach(DockStyle.Bottom, ShadowThickness).SetLeft(rectLower.Right));
      }
    }

    protected void CheckCreateWindow()
    {
      if (Handle != IntPtr.Zero)
        return;

      // This is set before the handle exists, so the visibility handlers see no handle and do
      // nothing; the SetWindowPos below shows the window.
      IsVisible.Value = true;

      var cp = new CreateParams();
      cp.Style = unchecked((int) 0x80000000);
      cp.Caption = "Shadow Window";
      cp.ExStyle = 524456;
      CreateHandle(cp);

      // Shows the new window without activating, moving or resizing it. Position and size come
      // later from the rectangle Update passes to ShowLayered.
      Win32Declarations.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, SetWindowPosFlags.ShowWindow | SetWindowPosFlags.DoNotActivate | SetWindowPosFlags.IgnoreSize | SetWindowPosFlags.IgnoreMove | SetWindowPosFlags.FrameChanged | SetWindowPosFlags.DoNotRedraw | SetWindowPosFlags.NoOwnerZOrder);
    }

    protected bool SetLocation(Point value)
    {
      if (myLocation == value)
        return false;
      myLocation = value;
      return true;
    }

    protected bool SetRectangles(List<Rectangle> value)
    {
      if (value == null)
        throw new ArgumentNullException("value");

      // Works on a copy, so OptimizeRectangles' sorting, merging and removal never alter the
      // caller's list.
      var rects = new List<Rectangle>(value);
      OptimizeRectangles(rects);

      if (new Rects.RectsComparer().Compare(myRects, value) == 0)
        return false;

      myRects = rects;
      return true;
    }

    protected void Update()
    {
      if (myLifetime.IsTerminated)
        return;

      // An empty outline yields zero size. The window is then destroyed, and the next non-empty
      // Update creates it again.
      var zSizeMenu = Update_GetSize();
      if (zSizeMenu.IsCollapsed())
      {
        if (Handle != IntPtr.Zero)
          DestroyHandle();

        return;
      }

      // Adds room for the shadow right of and below the outline: rects reaching x=200, y=150 give
      // a 204x154 window.
      zSizeMenu += new Size(ShadowThickness, ShadowThickness);

      CheckCreateWindow();
      CreateBitmaps();

      var win = Screen.FromPoint(Location);
      // The size is kept at least 1x1 and no larger than the screen containing Location.
      zSizeMenu = zSizeMenu.Max(new Size(1, 1)).Constrain(win.Bounds.Size);

      Helpers.ShowLayered(
        Handle,
        new Rectangle(Location, zSizeMenu),
        g =>
          {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;

            // After OptimizeRectangles there are at most two rects, so only a list set some other
            // way reaches the default branch.
            switch (myRects.Count)
            {
              case 0:
                return;
              case 1:
                Update_Single(g);
                break;
              case 2:
                Update_Multiple(g);
                break;
              default:
                throw new InvalidOperationException(String.Format("Two rects at most are supported at the moment."));
            }
          });
    }

    protected Size Update_GetSize()
    {
      // Measured from (0,0), not from the rects' top-left, because the rects are window-relative;
      // an empty list gives 0x0.
      var res = Point.Empty;
      foreach (var rect in myRects)
      {
        if (rect.Right > res.X)
          res.X = rect.Right;
        if (rect.Bottom > res.Y)
          res.Y = rect.Bottom;
      }

      return (Size) res;
    }

    protected void Update_Multiple(Graphics g)
    {
      if (g == null)
        throw new ArgumentNullException("g");

      if (myRects.Count == 0)
        throw new InvalidOperationException(String.Format("No rects to process."));

      // Each adjacent pair draws its junction, which covers the lower rect's right edge. That
      // leaves only the last rect's bottom strip and bottom-right corner.
      for (var ii = 1; ii < myRects.Count; ii++)
        Update_Multiple_Junction(g, myRects[ii - 1], myRects[ii]);

      AttachShadowHorizontal(g, myRects[myRects.Count - 1].Attach(DockStyle.Bottom, ShadowThickness));

      var rectBottomRightCorner = myRects[myRects.Count - 1].Attach(DockStyle.Bottom, ShadowThickness).Attach(DockStyle.Right, ShadowThickness);
      g.DrawImage(myBmpShadowCornerRightBottom, rectBottomRightCorner);
    }

    protected void Update_Single(Graphics g)
    {
      // A single rect gets a right strip, a bottom strip and the right-bottom corner where they
      // meet; its top and left edges stay unshaded.
      AttachShadowVertical(g, myRects[0].Attach(DockStyle.Right, ShadowThickness));
      AttachShadowHorizontal(g, myRects[0].Attach(DockStyle.Bottom, ShadowThickness));

      var rectRightBottomCorner = myRects[0].Attach(DockStyle.Bottom, ShadowThickness).Attach(DockStyle.Right, ShadowThickness);
      g.DrawImage(myBmpShadowCornerRightBottom, rectRightBottomCorner);
    }
  }
}
