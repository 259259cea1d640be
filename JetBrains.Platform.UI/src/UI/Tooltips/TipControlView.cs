/*
 * A borderless, non-taskbar window shows an IWindowlessControl inside a one-pixel border and two
 * pixels of padding, then closes itself once a timer fires. The constructor forwards the painter's
 * resize requests into the form's own WantsResize signal and repaints whenever the painter becomes
 * dirty. OnLayout passes the painter the client area minus border and padding. GetDesiredSize does
 * the reverse: it takes the frame off the limit, asks the painter for a size and adds the frame
 * back. The timer starts when the window becomes visible, so Timeout must be set before the window
 * is shown.
 */
namespace JetBrains.UI.Tooltips
{
  using System;
  using System.Drawing;
  using System.Windows.Forms;
  using Annotations;
  using Application;
  using JetBrains.Application;
  using CommonControls;
  using JetBrains.CommonControls;
  using CrossFramework;
  using DataFlow;
  using JetBrains.Interop.WinApi;
  using Util;

  /// <summary>
  /// Hosts the tooltip window: it paints its own frame and background and delegates the content to
  /// the painter.
  /// </summary>
  public class TipControlView : Form, IConstrainableControl
  {
    /// <summary>
    /// Shared cache for the RenderParams property; it is filled only once a FontsManager has been
    /// found.
    /// </summary>
    protected static RenderParams myRenderParams;
    protected bool myAutoActivate;
    [NotNull] protected readonly IWindowlessControl myPainter;

    [NotNull]
    protected readonly Components.Theming.ColorTheme myColorTheme;

    protected static readonly TimeSpan myDefaultTimeout = TimeSpan.FromSeconds(10.0);
    /// <summary>
    /// Each instance starts with the 10-second default until Timeout is changed.
    /// </summary>
    protected TimeSpan myTimeout = DefaultTimeout;
    /// <summary>
    /// Its Tick closes the form; the constructor and the Timeout setter keep its interval in step
    /// with myTimeout.
    /// </summary>
    protected readonly Timer myTimerTimeout = new Timer();

    public TipControlView([NotNull] IWindowlessControl painter, [NotNull] Components.Theming.ColorTheme colorTheme, [CanBeNull] IWin32Window parentwin)
    {
      if (painter == null)
        throw new ArgumentNullException("painter");
      if (colorTheme == null)
        throw new ArgumentNullException("colorTheme");
      myPainter = painter;
      myColorTheme = colorTheme;

      FormBorderStyle = FormBorderStyle.None;
      AutoScaleMode = AutoScaleMode.None;

      StartPosition = FormStartPosition.Manual;

      ShowInTaskbar = false;

      // At most one of these casts succeeds, and it decides the window title.
      PresentableItemTipPainter presentableitempainter = painter as PresentableItemTipPainter;
      RichTextTipPainter richtextpainter = painter as RichTextTipPainter;

      // The title comes from the painter's text when the painter is a presentable-item or
      // rich-text tip painter; otherwise a fixed generic title is used.
      Text = presentableitempainter != null ? (string) presentableitempainter.PresentableItem.Value.RichText :
        richtextpainter != null ? richtextpainter.RichTextBlock.Value.Text : 
        "ReSharper Generic Tooltip Window";

      // Opaque with user paint means Windows draws no background, so OnPaint must cover the whole
      // client area itself.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
      // Not selectable, so the tooltip never takes focus by being clicked or tabbed to.
      SetStyle(ControlStyles.Selectable, false);

      // Truncates to whole milliseconds, so the default of 10 seconds becomes 10000.
      myTimerTimeout.Interval = (int)myTimeout.TotalMilliseconds;
      myTimerTimeout.Tick += OnTimerTimeoutTick;

      // The painter's resize requests reach subscribers of this form's WantsResize.
      myPainter.WantsResize.FlowInto(WantsResize);
      // A painter can still signal after the form is disposed, and the IsDisposed check stops
      // Invalidate from running on a dead window.
      myPainter.GottenDirty.Advise(() => 

      { if (IsDisposed) return;
        Invalidate(); }
        );
      WindowUtil.SetOwnerReliable(this, parentwin);          
    }

    /// <summary>
    /// Returns false when no application-active state is supplied, so a null state never allows
    /// tooltips.
    /// </summary>
    public static bool GetCanShowTooltips([CanBeNull] IIsApplicationActiveState isApplicationActiveState)
    {
      return isApplicationActiveState != null && isApplicationActiveState.IsApplicationActive.Value;
    }

    #region Control constants

    /// <summary>
    /// Frame sizes per side. Border plus padding adds 3 pixels on each edge, which is 6 in total
    /// per dimension.
    /// </summary>
    public static class Dim
    {
      public static readonly Size Border = new Size(1, 1);
      public static readonly Size Padding = new Size(2, 2);
    }

    #endregion

    public static TimeSpan DefaultTimeout
    {
      get { return myDefaultTimeout; }
    }

    /// <summary>
    /// If a FontsManager is found, the font is set, the result is made read-only and it is cached
    /// for all instances. Without one, a new object with default fonts is built on every call.
    /// </summary>
    public static RenderParams RenderParams
    {
      get
      {
        if (myRenderParams == null)
        {
          RenderParams renderparams = new RenderParams();
          UI.CommonControls.Fonts.FontsManager fm = PlatformObsoleteStatics.Instance.GetComponent<UI.CommonControls.Fonts.FontsManager>();
          if (fm != null)
            renderparams.Font = fm.TipFont.Value;
          renderparams.NeutralBackgroundColor = SystemColors.Info;
          renderparams.NeutralForegroundColor = SystemColors.InfoText;
          renderparams.SetReadonly();
          if (fm != null)
            myRenderParams = renderparams;
          else
            return renderparams;
        }
        return myRenderParams;
      }
    }

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> is negative.</exception>
    public TimeSpan Timeout
    {
      get { return myTimeout; }
      set
      {
        // Zero passes this check; only negative spans are rejected.
        if (value.Ticks < 0)
          throw new ArgumentOutOfRangeException("value", value, "The timeout must be positive.");
        // A running timer means the window is already showing, and changing the interval then is
        // refused.
        if (myTimerTimeout.Enabled)
          throw new InvalidOperationException("Cannot change the timeout when the tooltip is already visible.");

        myTimeout = value;
        myTimerTimeout.Interval = (int)value.TotalMilliseconds;
      }
    }

    /// <summary>
    /// Stopping before Close keeps the timer from firing again. Any exception is logged, not
    /// thrown, so it never escapes the timer tick.
    /// </summary>
    protected void OnTimerTimeoutTick(object sender, EventArgs e)
    {
      try
      {
        if (IsDisposed)
          return;
        myTimerTimeout.Stop();
        Close();
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
      }      
    }

    public override string ToString()
    {
      return StringUtil.ToStringIfNonDefault(myPainter) ?? base.ToString();
    }

    #region Implementation

    /// <summary>
    /// The timer is disposed on every call, whatever the value of disposing, and before the base
    /// form is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      myTimerTimeout.Dispose();
      base.Dispose(disposing);
    }

    #region OnLayout

    protected override void OnLayout(LayoutEventArgs levent)
    {
      // The painter gets the client rectangle shrunk by border plus padding, 3 pixels per side, so
      // its bounds never overlap the frame.
      Rectangle drawingrect = ClientRectangle.Deflate(Dim.Border + Dim.Padding);
      using (IGraphicsContainer gc = GraphicsContainer.FromControl(this))
        myPainter.SetBounds(gc, drawingrect);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      if (g == null)
        return;

      const int inflate = 0;
      // With inflate at 0, r equals the client rectangle.
      Rectangle r = new Rectangle(ClientRectangle.X + inflate, ClientRectangle.Y + inflate, ClientRectangle.Width - 2 * inflate, ClientRectangle.Height - 2 * inflate);
      Rectangle drawingrect = r;
      // A one-pixel pen draws one pixel beyond the given width and height. For example, a 100x30
      // client needs a 99x29 rectangle to keep the border inside.
      drawingrect.Width -= 1;
      drawingrect.Height -= 1;

      g.DrawRectangle(new Pen(myColorTheme.GetGDIColor(Components.Theming.ThemeColor.TooltipBorder)), drawingrect);

      // Shrinking by one pixel per side makes the background fill sit inside the border.
      r.Inflate(Size.Empty - Dim.Border);
      using (Brush brush = new SolidBrush(myColorTheme.GetGDIColor(Components.Theming.ThemeColor.TooltipBackground)))
        g.FillRectangle(brush, r);

      r.Inflate(Size.Empty - Dim.Padding);
      // The painter draws inside the bounds it received in OnLayout, not inside r.
      myPainter.Paint(g);
    }

    #endregion
    #region OnVisibleChanged

    protected override void OnVisibleChanged(EventArgs e)
    {
      // Showing the window starts the countdown to the automatic close in OnTimerTimeoutTick.
      if (Visible)
        myTimerTimeout.Start();
      base.OnVisibleChanged(e);
    }

    #endregion

    protected override void WndProc(ref Message m)
    {
      try
      {
        // Only three messages get special handling; every other message, and GETOBJECT when the
        // registry does not handle it, goes to the base form.
        switch ((WindowsMessages) m.Msg)
        {
          case WindowsMessages.SETCURSOR:
            // Code moved from ToolTip control.
            // This is required to stop parent's cursor from being forced to arrow during HitTest
            Cursor.Current = Cursors.Default;
            // Sets the default cursor and marks the message handled, so the base form does not
            // force the arrow cursor.
            m.Result = (IntPtr)1;
            return;

          case WindowsMessages.GETOBJECT:
            if (AutomationProvidersRegistry.TryHandleWindowsMessage(this, ref m))
              return;
            break;

          case WindowsMessages.NCHITTEST:
            // Returns -1 for every hit test instead of letting the base form classify the point.
            m.Result = (IntPtr)(-1);
            return;
        }
        base.WndProc(ref m);
      }
      catch (Exception ex)
      {
        // Exceptions while handling a message are logged and swallowed, so none reaches the
        // message loop.
        Logger.LogException(ex);
      }      
    }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        // The designer gets the unchanged base parameters.
        if (DesignMode)
          return cp;

        // Uses the system tooltip window class and adds extra class, style and extended-style
        // bits, including the tool-window style.
        cp.ClassName = "tooltips_class32";
        cp.ClassStyle |= 0x0020000 /*CS_DROPSHADOW*/ | 0x0000800;
        cp.Style |= unchecked((int) 0x80000000);

        // Keep using WS_EX_NOACTIVATE to avoid windows repositioning.
        // Can REALLY mess things up if the tooltip moves.        
        cp.ExStyle |= 0x08000000 | 0x00000008 | (int) WindowExStyles.WS_EX_TOOLWINDOW;
        return cp;
      }
    }

    protected override Size DefaultSize
    {
      // An 8x8 starting size until the real size is set from GetDesiredSize.
      get { return new Size(8, 8); }
    }

    /// Indicates whether the form should be shown with WS_EX_NOACTIVATE to block app activation
    protected override bool ShowWithoutActivation
    {
      // The window is shown without activation unless AutoActivate has been set to true.
      get { return !myAutoActivate; }
    }

    #endregion

    #region IConstrainableControl Members

    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      Size clientconstraint = new Size();
      // An unbounded or non-positive limit stays unbounded. A limit of 200 leaves 200 - 2 - 4 =
      // 194 for the painter.
      clientconstraint.Width = limit.Width == int.MaxValue || limit.Width <= 0
                                 ? int.MaxValue
                                 : limit.Width - Dim.Border.Width * 2 - Dim.Padding.Width * 2;
      // Clamped to at least 1, so tiny limits such as 5 still give the painter a positive
      // constraint.
      clientconstraint.Width = clientconstraint.Width >= 1 ? clientconstraint.Width : 1;

      // The height uses the width components of Border and Padding; both are equal, so the result
      // is the same.
      clientconstraint.Height = limit.Height == int.MaxValue || limit.Height <= 0
                                  ? int.MaxValue
                                  : limit.Height - Dim.Border.Width * 2 - Dim.Padding.Width * 2;
      clientconstraint.Height = clientconstraint.Height >= 1 ? clientconstraint.Height : 1;

      Size drawingsize = myPainter.GetDesiredSize(gc, clientconstraint);

      // A painter that returns a size larger than its constraint is rejected rather than clipped.
      if (!drawingsize.IsConstrained(clientconstraint))
        throw new InvalidOperationException(string.Format("The painter {2} desired size {0} does not respect the limit {1}.", drawingsize, limit, myPainter.GetType().FullName));

      // Adds the frame back on both sides. A 150x20 painter result becomes 156x26, which is then
      // clamped to limit.
      Size wholesize = drawingsize + Dim.Border + Dim.Padding + Dim.Padding + Dim.Border;
      return wholesize.Constrain(limit);
    }

    /// <summary>
    /// Layout results are ignored; the form is sized by its caller, and OnLayout handles the
    /// painter.
    /// </summary>
    public void SetLayout(LayoutResult layout)
    {
    }

    public bool AutoActivate
    {
      get { return myAutoActivate; }
      set { myAutoActivate = value; }
    }

    /// <summary>
    /// Raised whenever the painter's own WantsResize fires, through the link set up in the
    /// constructor.
    /// </summary>
    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");
    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }

    #endregion
  }
}
