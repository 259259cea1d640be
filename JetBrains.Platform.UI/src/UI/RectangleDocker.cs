using System;
using System.Collections.Generic;
using System.Drawing;
using JetBrains.Util;

namespace JetBrains.UI
{
  /// <summary>
  /// Docks a single rectangle to another (anchor) rectangle.
  /// </summary>
  public struct RectangleDocker
  {
    #region Private fields

    /// <summary>
    /// The dispositions the anchors are allowed to.
    /// </summary>
    private readonly ICollection<Anchoring2D> myAllowedDispositions;

    /// <summary>
    /// The anchoring rectangle.
    /// </summary>
    private readonly Rectangle myAnchoringRect;

    /// <summary>
    /// The disposition of the candidate.
    /// </summary>
    private Anchoring2D myCandidateDisposition;

    /// <summary>
    /// The ratio of the candidate.
    /// </summary>
    private int myCandidateRatio;

    /// <summary>
    /// The candidate.
    /// </summary>
    private Rectangle myCandidateRect;

    /// <summary>
    /// The candidate's room.
    /// </summary>
    private Rectangle myCandidateRoom;

    /// <summary>
    /// The padding of the dockable from the anchoring rect.
    /// </summary>
    private readonly int myPadding;

    /// <summary>
    /// The containing rectangle (e.g. the screen).
    /// </summary>
    private readonly Rectangle myScreen;

    /// <summary>
    /// The size of the rectangle being docked.
    /// </summary>
    private readonly Size mySize;

    #endregion

    #region Construction

    /// <summary>
    /// Initialises a new instance of the <see cref="RectangleDocker"/> struct, without padding.
    /// </summary>
    /// <param name="rectAnchor">The anchoring rectangle.</param>
    /// <param name="size">The size of the rectangle being docked.</param>
    /// <param name="dispositionsAllowed">The dispositions, to which the <paramref name="size"/> is allowed to attach to the <paramref name="rectAnchor"/>.</param>
    /// <param name="screen">The containing rectangle (e.g. the screen).</param>
    public RectangleDocker(Rectangle rectAnchor, Size size, ICollection<Anchoring2D> dispositionsAllowed, Rectangle screen)
      : this(rectAnchor, size, dispositionsAllowed, screen, 0)
    {
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="RectangleDocker"/> struct.
    /// </summary>
    /// <param name="rectAnchor">The anchoring rectangle.</param>
    /// <param name="size">The size of the rectangle being docked.</param>
    /// <param name="dispositionsAllowed">The dispositions, to which the <paramref name="size"/> is allowed to attach to the <paramref name="rectAnchor"/>.</param>
    /// <param name="screen">The containing rectangle (e.g. the screen).</param>
    /// <param name="padding">The padding of the <paramref name="size"/> from the <paramref name="rectAnchor"/>.</param>
    /// <exception cref="ArgumentNullException">When the <paramref name="dispositionsAllowed"/> is null.</exception>
    /// <exception cref="ArgumentException">When the <paramref name="dispositionsAllowed"/> is empty or 
    /// one of <paramref name="rectAnchor"/>, <paramref name="size"/>, or <paramref name="screen"/>  is not normalized.</exception>
    public RectangleDocker(Rectangle rectAnchor, Size size, ICollection<Anchoring2D> dispositionsAllowed, Rectangle screen, int padding)
    {
      if (dispositionsAllowed == null)
        throw new ArgumentNullException("dispositionsAllowed");
      if (dispositionsAllowed.Count == 0)
        throw new ArgumentException("At least one disposition must be specified.", "dispositionsAllowed");
      if (!Rects.IsNormalized(size))
        throw new ArgumentException(string.Format("The entity being docked must be normalized. Value: {0}.", size), "size");
      if (!Rects.IsNormalized(rectAnchor))
        throw new ArgumentException(string.Format("The anchoring rectangle must be normalized. Value: {0}.", rectAnchor), "rectAnchor");
      if (!Rects.IsNormalized(screen))
        throw new ArgumentException(string.Format("The screen rectangle must be normalized. Value: {0}.", screen), "screen");

      myAnchoringRect = rectAnchor;
      myScreen = screen;
      myPadding = padding;
      mySize = size;
      myAllowedDispositions = dispositionsAllowed;

      myCandidateRect = Rectangle.Empty;
      myCandidateRoom = Rectangle.Empty;
      myCandidateDisposition = Anchoring2D.Empty;
      myCandidateRatio = int.MaxValue;

      // The docked size is clamped to the screen so that a fitting candidate always exists; for a
      // 2000x300 size on a 1920x1080 screen it becomes 1920x300.
      mySize = new Size(Math.Min(myScreen.Size.Width, mySize.Width), Math.Min(myScreen.Size.Height, mySize.Height));
      // The anchor is clipped to the screen, so positions are computed relative to its visible
      // part.
      myAnchoringRect = Rects.ClipSmart(myAnchoringRect, screen);

      // The search runs once in the constructor; the properties only report its outcome.
      Attach();
    }

    #endregion

    #region Public properties

    /// <summary>
    /// Gets the dispositions, to which the dockable rect is allowed to attach to the anchoring rect.
    /// </summary>
    public ICollection<Anchoring2D> AllowedDispositions
    {
      get { return myAllowedDispositions; }
    }

    /// <summary>
    /// Gets the anchoring rectangle.
    /// </summary>
    public Rectangle AnchoringRect
    {
      get { return myAnchoringRect; }
    }

    /// <summary>
    /// Gets the final disposition.
    /// </summary>
    public Anchoring2D CandidateDisposition
    {
      get { return myCandidateDisposition; }
    }

    /// <summary>
    /// Gets the ratio for the candidate (the lower the better).
    /// </summary>
    public int CandidateRatio
    {
      get { return myCandidateRatio; }
    }

    /// <summary>
    /// Gets the candidate rectangle.
    /// </summary>
    public Rectangle CandidateRect
    {
      get { return myCandidateRect; }
    }

    /// <summary>
    /// Gets the candidate's room.
    /// </summary>
    public Rectangle CandidateRoom
    {
      get { return myCandidateRoom; }
    }

    /// <summary>
    /// Gets the padding of the dockable from the anchoring rect.
    /// </summary>
    public int Padding
    {
      get { return myPadding; }
    }

    /// <summary>
    /// Gets the positioning result.
    /// </summary>
    public LayoutResult Result
    {
      get { return new LayoutResult(CandidateRoom, CandidateRect, AnchoringRect, CandidateDisposition); }
    }

    /// <summary>
    /// Gets the containing rectangle (e.g. the screen).
    /// </summary>
    public Rectangle Screen
    {
      get { return myScreen; }
    }

    /// <summary>
    /// Gets the size of the rectangle being docked.
    /// </summary>
    public Size Size
    {
      get { return mySize; }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Tries to attach to an anchor, using the defined parameters.
    /// </summary>
    private void Attach()
    {
      // Order matters: the first disposition that fits completely wins and stops the search, so
      // earlier entries are preferred.
      foreach (Anchoring2D disposition in myAllowedDispositions)
      {
        if (AttachRect(myAnchoringRect, disposition))
          break;
      }
    }

    /// <summary>
    /// Attempts to the attach one rectangle to another.
    /// </summary>
    /// <param name="rectAnchor">The anchoring rectangle.</param>
    /// <param name="disposition">The disposition of the candidate rectangle with respect to the <paramref name="rectAnchor"/>.</param>
    /// <returns>True, if there is an <see cref="myCandidateRect"/> with the ratio at most <see cref="myCandidateRatio"/>; false, otherwise.</returns>
    private bool AttachRect(Rectangle rectAnchor, Anchoring2D disposition)
    {
      // Inside dispositions are turned into an outside attachment to a shifted anchor; only
      // centre-centre goes through its own path.
      if (disposition.IsInside)
      {
        if (disposition == new Anchoring2D (Anchoring.Middle, Anchoring.Middle))
          return AttachRectMiddle(disposition, rectAnchor);

        return AttachRectInside(rectAnchor, disposition);
      }
      else
      {
        // For outside dispositions the attachment and the recorded disposition are the same value.
        return AttachRectOutside(rectAnchor, disposition, disposition);
      }
    }

    /// <summary>
    /// Attempts to the attach one rectangle to another, given that the candidate is supposed to be inside of the anchor (extreme left, 
    /// but inside, bottom, etc.).
    /// </summary>
    /// <param name="rectAnchor">The anchoring rectangle.</param>
    /// <param name="disposition">The disposition of the candidate rectangle being attached to the <paramref name="rectAnchor"/>.</param>
    /// <returns>True, if there is an <see cref="myCandidateRect"/> with the ratio at most <see cref="myCandidateRatio"/>; false, otherwise.</returns>
    private bool AttachRectInside(Rectangle rectAnchor, Anchoring2D disposition)
    {
      // The disposition as requested is kept so the candidate is recorded under it rather than
      // under the converted one.
      Anchoring2D outsideDisposition = disposition;

      Anchoring2D insideDisposition = disposition;
      switch (insideDisposition.Horizontal)
      {
        case Anchoring.ExtremeLeft:
          insideDisposition.Horizontal = Anchoring.ExtremeRight;
          // Moving the anchor one width to the left makes its right edge the original left edge,
          // so attaching outside on the far right of it lands inside flush with the original left
          // edge. The other shifts below work the same way.
          rectAnchor.X -= rectAnchor.Width;
          // Control falls through into the vertical handling; the Middle case is the shared entry
          // point for that.
          goto case Anchoring.Middle;

        case Anchoring.Right:
          insideDisposition.Horizontal = Anchoring.NearWithout;
          rectAnchor.X += rectAnchor.Width;
          goto case Anchoring.Middle;

        case Anchoring.Middle:
          switch (insideDisposition.Vertical)
          {
            case Anchoring.ExtremeTop:
              insideDisposition.Vertical = Anchoring.ExtremeBottom;
              rectAnchor.Y -= rectAnchor.Height;
              goto case Anchoring.Middle;

            case Anchoring.Bottom:
              insideDisposition.Vertical = Anchoring.NearWithout;
              rectAnchor.Y += rectAnchor.Height;
              goto case Anchoring.Middle;

            case Anchoring.Middle:
              // The converted disposition positions the candidate, while the original disposition
              // is what gets stored.
              return AttachRectOutside(rectAnchor, insideDisposition, outsideDisposition);

            default:
              throw new ArgumentOutOfRangeException(string.Format("Unexpected vertical dispositon in {0}.", insideDisposition));
          }

        default:
          throw new ArgumentOutOfRangeException(string.Format("Unexpected horizontal dispositon in {0}.", insideDisposition));
      }
    }

    /// <summary>
    /// Attempts to the attach one rectangle to another in the middle.
    /// </summary>
    /// <param name="disposition">The disposition to attach.</param>
    /// <param name="rectAnchor">The anchoring rectangle.</param>
    /// <returns>True, if there is an <see cref="myCandidateRect"/> with the ratio at most <see cref="myCandidateRatio"/>; false, otherwise.</returns>
    private bool AttachRectMiddle(Anchoring2D disposition, Rectangle rectAnchor)
    {
      Rectangle rectCandidate = new Rectangle(Point.Empty, mySize);
      Point ptCenter = Rects.GetCenter(rectAnchor);
      CenterHorizontally(ptCenter, ref rectCandidate);
      CenterVertically(ptCenter, ref rectCandidate);

      // The whole screen counts as room for a centred candidate.
      return CheckCandidate(ref rectCandidate, myScreen, disposition);
    }

    /// <summary>
    /// Attempts to the attach one rectangle to another, given that the candidate is supposed to be outside of the anchor (outside right, 
    /// outside top, etc.).
    /// </summary>
    /// <param name="rectAnchor">The anchoring rectangle.</param>
    /// <param name="dispositionAttachment">The disposition of the candidate rectangle being attached to the <paramref name="rectAnchor"/>.
    /// This can be different from the <paramref name="dispositionOriginal"/>, because <see cref="AttachRectInside"/> reuses this method, calling 
    /// it with the new attachment.</param>
    /// <param name="dispositionOriginal">The original disposition (inside/middle/center). This is to be later stored as the candidate's disposition,
    /// so that we can distinguish our candidates.</param>
    /// <returns>True, if there is an <see cref="myCandidateRect"/> with the ratio at most <see cref="myCandidateRatio"/>; false, otherwise.</returns>
    private bool AttachRectOutside(Rectangle rectAnchor, Anchoring2D dispositionAttachment, Anchoring2D dispositionOriginal)
    {
      Rectangle rectCandidate = new Rectangle(Point.Empty, mySize);
      Rectangle rectRoom = myScreen;
      // Padding grows the anchor on every side, so a popup attached outside keeps that gap from
      // it.
      rectAnchor = Rects.Inflate(rectAnchor, new Size(Padding, Padding));

      switch (dispositionAttachment.Horizontal)
      {
        case Anchoring.NearWithout:
          rectCandidate.X = rectAnchor.Left - mySize.Width;
          // The room is the part of the screen on the side where the candidate is placed; a Middle
          // axis keeps the full screen extent for that axis.
          Rects.SetRight(ref rectRoom, rectAnchor.Left);
          break;

        case Anchoring.ExtremeLeft:
          rectCandidate.X = rectAnchor.Left;
          Rects.SetLeft(ref rectRoom, rectAnchor.Left);
          break;

        case Anchoring.Middle:
          CenterHorizontally(Rects.GetCenter(rectAnchor), ref rectCandidate);
          break;

        case Anchoring.Right:
          rectCandidate.X = rectAnchor.Right - mySize.Width;
          Rects.SetRight(ref rectRoom, rectAnchor.Right);
          break;

        case Anchoring.ExtremeRight:
          rectCandidate.X = rectAnchor.Right;
          Rects.SetLeft(ref rectRoom, rectAnchor.Right);
          break;

        default:
          ExceptionUtil.ThrowUnexpectedEnumValue(dispositionAttachment);
          break;
      }

      switch (dispositionAttachment.Vertical)
      {
        case Anchoring.NearWithout:
          rectCandidate.Y = rectAnchor.Top - mySize.Height;
          Rects.SetBottom(ref rectRoom, rectAnchor.Top);
          break;

        case Anchoring.ExtremeTop:
          rectCandidate.Y = rectAnchor.Top;
          Rects.SetTop(ref rectRoom, rectAnchor.Top);
          break;

        case Anchoring.Middle:
          CenterVertically(Rects.GetCenter(rectAnchor), ref rectCandidate);
          break;

        case Anchoring.Bottom:
          rectCandidate.Y = rectAnchor.Bottom - mySize.Height;
          Rects.SetBottom(ref rectRoom, rectAnchor.Bottom);
          break;

        case Anchoring.ExtremeBottom:
          rectCandidate.Y = rectAnchor.Bottom;
          Rects.SetTop(ref rectRoom, rectAnchor.Bottom);
          break;

        default:
          ExceptionUtil.ThrowUnexpectedEnumValue(dispositionAttachment);
          break;
      }

      // Clipping to the screen shrinks the candidate whenever it does not fit, and that shortfall
      // is what CheckCandidate scores.
      rectCandidate.Intersect(myScreen);
      // A room with no area is normalised to Empty.
      if (Rects.IsCollapsed (rectRoom))
        rectRoom = Rectangle.Empty;

      return CheckCandidate(ref rectCandidate, rectRoom, dispositionOriginal);
    }

    /// <summary>
    /// Tries to attach the candidate rectangle to an anchor in the center.
    /// </summary>
    /// <param name="ptCenter">Center point of the rectangle.</param>
    /// <param name="rectCandidate">The candidate rect to position.</param>
    private void CenterHorizontally(Point ptCenter, ref Rectangle rectCandidate)
    {
      // The centred position is then shifted back on screen; the size is already clamped to the
      // screen, so at most one of the two corrections applies.
      rectCandidate.X = ptCenter.X - rectCandidate.Width/2;
      if (rectCandidate.Left < myScreen.Left)
        rectCandidate.X += myScreen.Left - rectCandidate.Left;

      if (rectCandidate.Right > myScreen.Right)
        rectCandidate.X -= rectCandidate.Right - myScreen.Right;
    }

    /// <summary>
    /// Attempts to attach a candidate to the anchoring rect using middles of the anchoring rect.
    /// </summary>
    /// <param name="ptCenter">Center point of the rectangle.</param>
    /// <param name="rectCandidate">The candidate rect to position.</param>
    private void CenterVertically(Point ptCenter, ref Rectangle rectCandidate)
    {
      rectCandidate.Y = ptCenter.Y - rectCandidate.Height/2;
      if (rectCandidate.Top < myScreen.Top)
        rectCandidate.Y += myScreen.Top - rectCandidate.Top;

      if (rectCandidate.Bottom > myScreen.Bottom)
        rectCandidate.Y -= rectCandidate.Bottom - myScreen.Bottom;
    }

    /// <summary>
    /// Determines the ratio of the candidate and updates 
    /// </summary>
    /// <param name="rectCandidate">The candidate.</param>
    /// <param name="rectRoom">The candidate's room.</param>
    /// <param name="disposition">The disposition.</param>
    /// <returns>True, if there is a new candidate; false, otherwise.</returns>
    private bool CheckCandidate(ref Rectangle rectCandidate, Rectangle rectRoom, Anchoring2D disposition)
    {
      // Candidates only ever shrink, through clipping, so growing larger than the requested size
      // means a placement error.
      if (rectCandidate.Width > mySize.Width)
        throw new InvalidOperationException("The candidate is wider than needed.");

      if (rectCandidate.Height > mySize.Height)
        throw new InvalidOperationException("The candidate is higher than needed.");

      // The early exit needs full width but compares the height against the screen height, not the
      // requested height.
      if (rectCandidate.Width >= mySize.Width)
      {
        if (rectCandidate.Height >= myScreen.Height)
        {
          myCandidateRect = rectCandidate;
          myCandidateRoom = rectRoom;
          myCandidateDisposition = disposition;
          myCandidateRatio = 0;

          return true;
        }
      }

      // The score is the squared shortfall; for example, losing 30 px of width and 40 px of height
      // gives 900 + 1600 = 2500. Lower is better.
      int dx = mySize.Width - rectCandidate.Width;
      int dy = mySize.Height - rectCandidate.Height;
      int r = dx*dx + dy*dy;

      // The comparison is strict, so on a tie the earlier disposition stays the candidate.
      if (r < myCandidateRatio)
      {
        myCandidateRect = rectCandidate;
        myCandidateRoom = rectRoom;
        myCandidateDisposition = disposition;

        myCandidateRatio = r;
      }

      // A partial fit is still remembered as the best so far, but it does not stop the search.
      return false;
    }

    #endregion
  }
}
