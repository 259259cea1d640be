/*
 * Lays out a text control's Windows Forms panel: a canvas filling the area, vertical and
 * horizontal scroll bars, and, only when the scheme has an error stripe, a stripe control at the
 * right edge. Bounds are first set in the constructor and recomputed by UpdateControlBounds when
 * scroll bar visibility changes. Init passes initialization on to the canvas and the stripe, and
 * ApplySchemeColors passes scheme colors to the canvas.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Threading;
using JetBrains.TextControl.Actions.Adapters;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Markup;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Icons;
using DockStyle=System.Windows.Forms.DockStyle;

namespace JetBrains.TextControl.Impl
{
  internal class TextControlPane : SafePanel
  {
    private readonly TextControlImpl myTextControl;
    private readonly CanvasControl myCanvasControl;
    private readonly StandaloneStripeControl myErrorStripeControl;
    private readonly HScrollBar myHScrollBar;
    private readonly VScrollBar myVScrollBar;
    internal bool myIsUpdatingBounds;
    private readonly IShellLocks myShellLoks;

    /// <summary>
    /// The stripe takes the width of a vertical scroll bar and sits at the right edge, so the
    /// vertical bar is first placed one bar width further left; the canvas gets its bounds from
    /// UpdateControlBounds.
    /// </summary>
    internal TextControlPane(TextControlImpl textControl, [NotNull] IEditorGraphicsProvider graphicsProvider,
      StandaloneTextControlWin32Adapter win32adapter,
      TextControlTypingHandlers typinghandlers,
      IShellLocks shellLoks,
      IDocumentMarkupManager documentMarkupManager,
      IHighlighterCustomization highlighterCustomization, DefaultTextControlSchemeManager defaultTextControlSchemeManager, IThemedIconManager iconman)
    {
      if (graphicsProvider == null)
        throw new ArgumentNullException("graphicsProvider");

      Dock = DockStyle.Fill;

      myTextControl = textControl;
      myShellLoks = shellLoks;

      myHScrollBar = new HScrollBar();
      myVScrollBar = new VScrollBar();
      int hScrollBarHeight = myHScrollBar.Height;
      int vScrollBarWidth = myVScrollBar.Width;

      TabStop = false;
      myCanvasControl = new CanvasControl(myTextControl, this,
        myHScrollBar, myVScrollBar, graphicsProvider, win32adapter, typinghandlers, myShellLoks);
      if (myTextControl.Scheme.HasErrorStripe)
      {
        myErrorStripeControl = new StandaloneStripeControl(myTextControl, myShellLoks, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager, iconman);
        myErrorStripeControl.SetBounds(Width - vScrollBarWidth, 0, vScrollBarWidth, Height - hScrollBarHeight);
        myErrorStripeControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
      }
      else
      {
        myErrorStripeControl = null;
      }

      myHScrollBar.SetBounds(0, Height - hScrollBarHeight, Width - 2 * vScrollBarWidth, hScrollBarHeight);
      myHScrollBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      myVScrollBar.SetBounds(Width - 2 * vScrollBarWidth, 0, vScrollBarWidth, Height - hScrollBarHeight);
      myVScrollBar.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;

      UpdateControlBounds(true, true);

      Controls.Add(myCanvasControl);
      Controls.Add(myErrorStripeControl);
      Controls.Add(myHScrollBar);
      Controls.Add(myVScrollBar);
    }

    /// <summary>
    /// myIsUpdatingBounds stays true while bounds change, and layout is suspended so the controls
    /// are laid out once at ResumeLayout. With width 500, stripe 17, bar 17 and both bars visible,
    /// the canvas is 500 - 17 - 17 = 466 wide; height 300 minus a 17-pixel bar gives 283.
    /// </summary>
    internal void UpdateControlBounds(bool hsbVisible, bool vsbVisible)
    {
      myIsUpdatingBounds = true;

      SuspendLayout();

      int errorStripeWidth = myErrorStripeControl != null ? myErrorStripeControl.Width : 0;

      int hBarHeight = myHScrollBar.Height;
      int vBarWidth = myVScrollBar.Width;
      int canvasWidth = vsbVisible ? Width - errorStripeWidth - vBarWidth : Width - errorStripeWidth;
      int canvasHeight = hsbVisible ? Height - hBarHeight : Height;

      myCanvasControl.SetBounds(0, 0, canvasWidth, canvasHeight);
      myCanvasControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      // The vertical bar sits left of the stripe; its height and the horizontal bar's width depend
      // on the other bar's current Visible value.
      myVScrollBar.SetBounds(Width - vBarWidth - errorStripeWidth, 0, vBarWidth,
        Height - (myHScrollBar.Visible ? myHScrollBar.Height : 0));

      myHScrollBar.SetBounds(0, Height - hBarHeight,
        Width - (myVScrollBar.Visible ? vBarWidth + errorStripeWidth : errorStripeWidth), hBarHeight);

      myVScrollBar.Visible = vsbVisible;
      myHScrollBar.Visible = hsbVisible;

      ResumeLayout(true);

      myIsUpdatingBounds = false;
    }

    public void Init()
    {
      myCanvasControl.Init();
      if (myErrorStripeControl != null)
      {
        myErrorStripeControl.Init();
      }
    }

    public CanvasControl CanvasControl
    {
      get
      {
        return myCanvasControl;
      }
    }

    public StandaloneStripeControl ErrorStripeControl
    {
      get { return myErrorStripeControl; }
    }

    /// <summary>
    /// Only on explicit disposal is the text control's disposal handed to the shell locks under a
    /// name, to run now or be queued as ExecuteOrQueueEx decides.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      if (disposing)
      {
        myShellLoks.ExecuteOrQueueEx("DisposeHomebrewTextControl", myTextControl.Dispose);
      }
    }

    public void ApplySchemeColors(TextControlScheme scheme)
    {
      myCanvasControl.ApplySchemeColors(scheme);
    }
  }
}
