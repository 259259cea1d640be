/*
 * Draws and drives a strip of page tabs with Windows Forms: tab sizes are measured into a list of
 * laid-out pages, which painting, hit testing, tooltips and mouse handling all read. Recalculate
 * rebuilds that list from the first visible page index and decides whether scroll arrows are
 * needed, so any change to pages, padding, font, active page or scroll position passes through it
 * before the next paint. Mouse down records a captured page and mouse up acts on it, while drag
 * hovers use a queued alarm to activate tabs or scroll. Theme and icon changes trigger repaints
 * through lifetime subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.Animation;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.CommonControls
{
  public class TabStrip : Control, ITooltipProvider
  {
    /// <summary>
    /// Close glyph bitmap read once in the constructor; its width sets the close-button hit areas,
    /// the reserved tab space and the minimum width of a clipped tab.
    /// </summary>
    private readonly Image myCloseImage;
    /// <summary>
    /// Owned collection; it calls NotifyCollectionChanging and NotifyCollectionChanged around each
    /// change so the active page can be kept or replaced.
    /// </summary>
    private readonly TabStripPageCollection myPages;
    private readonly RenderParams myRenderParams;
    /// <summary>
    /// Index of the active page taken just before a collection change, used afterwards to choose a
    /// new active page if the old one left this strip.
    /// </summary>
    private int myActiveIndex;
    private TabStripPage myActivePage;
    private Timer myAnimationTimer;
    /// <summary>
    /// Page under a left or middle mouse press, set in OnMouseDown and always cleared in OnMouseUp;
    /// while set it is drawn as active and can be dragged to reorder.
    /// </summary>
    private TabStripPage myCapturePage;
    private bool myCloseButtonHotTrack;
    private bool myCloseOnMiddleClick;
    /// <summary>
    /// Index in Pages of the first tab laid out; scrolling moves it by one and Recalculate measures
    /// from it onward.
    /// </summary>
    private int myFirstPageIndex;
    /// <summary>
    /// Point.Empty means no drag hover is being tracked.
    /// </summary>
    private Point myHoverLocation;
    /// <summary>
    /// Pending drag-hover callback; each new hover disposes the previous one before queuing, so
    /// only one is ever pending.
    /// </summary>
    private IDisposable myAlarm = Disposable.Empty;
    private bool myLeftArrowEnabled;
    private bool myLeftArrowHotTrack;
    /// <summary>
    /// True when tabs overflow or the strip is scrolled; it reserves room for the two arrows and
    /// makes the arrow rectangles non-empty.
    /// </summary>
    private bool myNeedScrollButtons;
    private ITabStripRenderer myRenderer;
    private bool myRightArrowEnabled;
    private bool myRightArrowHotTrack;
    private bool myShrinkToFit;
    /// <summary>
    /// Client area minus padding, narrowed by both arrow widths when scroll buttons are shown; tabs
    /// are laid out and clipped inside it.
    /// </summary>
    private Rectangle myTabPagesRectangle;
    private readonly IColorThemeManager myThemeManager;
    /// <summary>
    /// Terminated in Dispose, which ends the theme colour subscriptions made in the constructor.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly Lifetime myLifetime;

    [NotNull]
    private readonly JetHashSet<TabStripPage> myAnimations = new JetHashSet<TabStripPage>();

    public TabStrip(IThemedIconManager themedIconManager, bool boldActivePage = true)
    {
      // The theme manager must be set before the render colour is read from it below.
      myThemeManager = PlatformObsoleteStatics.Instance.GetComponent<IColorThemeManager>();
      // A child of the eternal lifetime, so it lives until Dispose terminates it.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
      myLifetime = myLifetimeDefinition.Lifetime;
      myShrinkToFit = false;
      myPages = new TabStripPageCollection(this);
      // Control styles are set before any icon or theme work, giving user-painted, double-buffered
      // drawing that is never focused.
      InitializeComponent();

      myThemedIconManager = themedIconManager;
      // Icon theme changes only repaint; the subscription ends with the control's WinForms
      // lifetime rather than myLifetime.
      themedIconManager.CurrentIconTheme.Change.Advise(this.DefineWinFormsLifetime(), () => { Invalidate(); });
      myCloseImage = myThemedIconManager.Icons[CommonThemedIcons.Close.Id].CurrentGdipBitmap96;

      myRenderParams = new RenderParams();
      // The colour is read once here and then kept current by the live colour subscription below.
      myRenderParams.NeutralForegroundColor = myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.TabStripItemForeground);

      // Null new values are ignored, so the last non-null colour stays in use.
      myThemeManager.CreateLiveColor(myLifetime, ThemeColor.TabStripItemForeground).Change.Advise(myLifetime, args => args.GetNewOrNull().WithNotNull(a => myRenderParams.NeutralForegroundColor = a.GDIColor));
      myThemeManager.ColorThemeChanged.Advise(myLifetime, () => Invalidate());
    }

    private RenderParams GetRenderParams()
    {
      return myRenderParams;
    }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      // Keeps the render parameters on the same font used to measure and draw the tab text.
      myRenderParams.Font = Font;
    }

    public bool AllowReorder { get; set; }

    protected override Padding DefaultPadding
    {
      get { return new Padding(0, 3, 0, 0); }
    }

    protected override Size DefaultSize
    {
      get { return new Size(200, 21); }
    }

    private const int PRESENTABLE_ITEM_MARGIN = 3;
    private int myPresentableItemMargin = 3;

    public int PresentableItemMargin
    {
      get { return myPresentableItemMargin; }
      set { myPresentableItemMargin = value; }
    }

    public ITabStripRenderer Renderer
    {
      get
      {
        // Created lazily on first use so the Dock setting at that moment picks top or bottom
        // alignment.
        return myRenderer ?? (myRenderer = CreateRenderer(myThemedIconManager));
      }
      set
      {
        // Setting a renderer does not reset alignment; Recalculate re-measures with it.
        myRenderer = value;
        Recalculate();
      }
    }

    private Padding myPagePadding = new Padding(3);

    public Padding PagePadding
    {
      get { return myPagePadding; }
      set
      {
        // Equal padding is ignored to avoid a needless re-layout.
        if (myPagePadding == value)
          return;
        myPagePadding = value;
        Recalculate();
      }
    }

    public bool ShrinkToFit
    {
      get { return myShrinkToFit; }
      set
      {
        if (myShrinkToFit == value)
          return;
        myShrinkToFit = value;
        // Resetting the scroll position is needed because shrinking fits tabs from the first page
        // on, and the old offset could hide pages at the left.
        myFirstPageIndex = 0;
        Recalculate();
      }
    }

    public bool CloseOnMiddleClick
    {
      get { return myCloseOnMiddleClick; }
      set { myCloseOnMiddleClick = value; }
    }

    public TabStripPageCollection Pages
    {
      get { return myPages; }
    }

    private const int cCloseImagePadding = 8;

    private const int SCROLL_ARROW_WIDTH = 12;

    private List<MeasuredPage> myMeasuredPages = new List<MeasuredPage>();

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public TabStripPage ActivePage
    {
      get { return myActivePage; }
      set
      {
        // Reference comparison, so setting the same page again raises no events and calls no
        // hooks.
        if ((object)myActivePage == (object)value)
          return;

        if (myActivePage != null)
          myActivePage.BeforeDeactivate();

        if (value != null)
        {
          if ((object)value.TabStrip != (object)this)
            throw new InvalidOperationException("Attempt to set page not belonging to this TabStrip as active");
          // BeforeActivate returning false cancels the switch with no event raised.
          if (!value.BeforeActivate())
            return;
        }

        myActivePage = value;

        // Listeners run before re-layout, so they see the new active page but the old measured
        // tabs.
        if (ActivePageChanged != null)
          ActivePageChanged(this, EventArgs.Empty);

        Recalculate();
        // A page only scrolls into view if the fresh layout left it out entirely.
        if (!IsVisible(myActivePage))
          EnsureVisible(myActivePage);

        if (value != null)
          value.AfterActivate();
      }
    }

    /// <summary>
    /// Checks targets in order: scroll arrows, then the tab under the point, its close button when
    /// active, the page's own tooltip text, and finally the icon or text hit inside the tab. An
    /// icon shows its tooltip, and text only shows when its measured width exceeds the hit area,
    /// that is when it is drawn cut off.
    /// </summary>
    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      if (!ClientRectangle.Contains(point))
        return null;

      var leftArrowRect = GetLeftArrowRect();
      if (leftArrowRect.Contains(point) && myLeftArrowEnabled)
        return new TooltipInfo("Scroll Left", leftArrowRect);
      var rightArrowRect = GetRightArrowRect();
      if (rightArrowRect.Contains(point) && myRightArrowEnabled)
        return new TooltipInfo("Scroll Right", rightArrowRect);

      var page = GetMeasurePageAt(point);
      if (page == null)
        return null;

      var showCloseButton = page.Page.ShowCloseButton();
      // Only the glyph width is removed here, while Recalculate reserved padding plus glyph width,
      // so the hit-test area is somewhat wider than the measured one.
      var closeImageSpace = showCloseButton ? myCloseImage.Width : 0;
      var rectangle = new Rectangle(page.Point, new Size(page.Size.Width, myTabPagesRectangle.Height));
      var drawingRectangle = new Rectangle(rectangle.Left + myPagePadding.Left, rectangle.Top + myPagePadding.Top, rectangle.Width - myPagePadding.Horizontal - closeImageSpace, rectangle.Height - myPagePadding.Vertical);
      // A captured page counts as active while the mouse is held, matching how it is painted.
      var isActive = (object)myActivePage == (object)page.Page && myCapturePage == null || (object)myCapturePage == (object)page.Page;

      if (isActive && myActivePage.ShowCloseButton())
      {
        var closeButtonRectangle = new Rectangle(rectangle.Left + rectangle.Width - myPagePadding.Right - myCloseImage.Width, rectangle.Top + myPagePadding.Top, myCloseImage.Width, rectangle.Height - myPagePadding.Vertical);
        if (closeButtonRectangle.Contains(point))
          return new TooltipInfo("Close", closeButtonRectangle);
      }

      if (page.Page.TooltipText != null)
        return new TooltipInfo(page.Page.TooltipText, rectangle);

      // A graphics context is needed to measure text for the cut-off check; it is disposed when
      // the block ends.
      using (var graphics = GraphicsContainer.FromControl(this))
      {
        var renderParams = myRenderParams;
        Rectangle hitRectangle;
        var hitTest = PresentableItemRenderer.HitTest(graphics.Graphics, point, drawingRectangle, page.Page, renderParams, myThemedIconManager, out hitRectangle, RasterizationResolution.DeviceIndependent96dpi);
        var image = hitTest as PresentableItemImage;
        if (image != null && !RichText.IsNullOrEmpty(image.ToolTipText))
          return new TooltipInfo(image.ToolTipText, hitRectangle);

        var richText = hitTest as RichText;
        if (richText != null)
          if (richText.GetSize(graphics.Graphics, renderParams).Width > hitRectangle.Width)
            return new TooltipInfo(richText, hitRectangle);
      }

      return null;
    }

    /// <summary>
    /// Does nothing before the handle exists or for null. A page left of the first visible index
    /// becomes the first page. Otherwise it scrolls right one page at a time until the page is laid
    /// out at full size or is the first visible page. Example: pages 0 to 5, first index 1, page 4
    /// measured but cut off: scrolling to index 2 may still cut it, and the loop stops once page 4
    /// fits or the first index reaches 4.
    /// </summary>
    public void EnsureVisible(TabStripPage page)
    {
      if (!IsHandleCreated)
        return;

      if (page == null)
        return;
      var index = Pages.IndexOf(page);

      if (index < myFirstPageIndex)
      {
        myFirstPageIndex = index;
        Recalculate();
        return;
      }

      do
      {
        foreach (var p in myMeasuredPages)
        {
          if ((object)p.Page == (object)page)
          {
            // A cut-off tab is accepted only if it is already first, since scrolling further would
            // push it off the left.
            if (!p.SizeReduced || myFirstPageIndex == index)
              return;
            break;
          }
        }
        ScrollRight();
      } while (myFirstPageIndex < myPages.Count);
    }

    public void PageChanged(TabStripPage page)
    {
      Recalculate();
    }

    public TabStripPage PointToPage(Point point)
    {
      var page = GetMeasurePageAt(point);
      return page != null ? page.Page : null;
    }

    public void ContentControlChanged(TabStripPage page)
    {
      if ((object)page == (object)myActivePage && ActivePageContentChanged != null)
        ActivePageContentChanged(this, EventArgs.Empty);
    }

    public event EventHandler ActivePageChanged;

    public event EventHandler ActivePageContentChanged;

    public event EventHandler TabDoubleClicked;

    internal void NotifyCollectionChanging(TabStripPage item, TabStripPageCollection.CollectionChangeKind kind)
    {
      // Captured before the change so NotifyCollectionChanged can reuse the old position after a
      // removal.
      myActiveIndex = myPages.IndexOf(ActivePage);
    }

    internal void NotifyCollectionChanged(TabStripPage item, TabStripPageCollection.CollectionChangeKind kind)
    {
      // A new active page is chosen only when there is none or it was moved to another strip.
      if (ActivePage == null || (object)ActivePage.TabStrip != (object)this)
      {
        // The page now at the old index takes over; an old index of 0 or beyond the end falls to
        // the last page, and an empty collection leaves none.
        if (myActiveIndex > 0 && myActiveIndex < Pages.Count)
          ActivePage = Pages[myActiveIndex];
        else
          if (Pages.Count > 0)
            ActivePage = Pages[Pages.Count - 1];
        else
          ActivePage = null;
      }
      Recalculate();
      if (kind == TabStripPageCollection.CollectionChangeKind.Remove)
      {
        // After a removal the strip may be scrolled further right than needed, so it scrolls back
        // left while space remains.
        if (myMeasuredPages.Count > 0)
          EnsureFillRectangle();
        // The removed page no longer needs animation frames.
        myAnimations.Remove(item);
      }
    }

    internal void NotifyNodeChanged()
    {
      Recalculate();
    }

    /// <summary>
    /// Ctrl+PageDown and Ctrl+PageUp cycle tabs; false means the key was not used or there was no
    /// page to move to, letting the base handler see it.
    /// </summary>
    internal bool ProcessCmdKey(Keys keyData)
    {
      if (keyData == (Keys.Control | Keys.PageDown))
        return ActivateNext();

      return keyData == (Keys.Control | Keys.PageUp) && ActivatePrevious();
    }

    private void InitializeComponent()
    {
      SetStyle(ControlStyles.Selectable, false);
      SetStyle(ControlStyles.UserMouse, true);
      SetStyle(ControlStyles.UserPaint, true);
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);
      SetStyle(ControlStyles.DoubleBuffer, true);
      SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
      AllowDrop = true;
    }

    /// <summary>
    /// While the strip is scrolled, scrolls left one page at a time until the last laid-out tab is
    /// cut off or the space after it is smaller than the minimum clipped-tab width. Each ScrollLeft
    /// re-runs Recalculate, so the test always sees the current layout.
    /// </summary>
    private void EnsureFillRectangle()
    {
      while (myFirstPageIndex > 0)
      {
        if (myMeasuredPages.Count != 0)
        {
          var lastRectangle = myMeasuredPages[myMeasuredPages.Count - 1];
          if (lastRectangle.SizeReduced || lastRectangle.Rectangle.Right + myPagePadding.Horizontal + myCloseImage.Width + 12 * 2 > myTabPagesRectangle.Right)
            break;
        }
        ScrollLeft();
      }
    }

    /// <summary>
    /// Measures tabs from myFirstPageIndex until their total width reaches the tab area, sets arrow
    /// states, then either shrinks tabs to fit or reserves scroll buttons. Tabs are placed left to
    /// right, and the last one is cut to the remaining room or dropped while that room is under the
    /// minimum size. Without a handle it returns, and OnHandleCreated lays out later.
    /// </summary>
    private void Recalculate()
    {
      if (!IsHandleCreated)
        return;

      myMeasuredPages = new List<MeasuredPage>();
      // The tab area is rebuilt from the client area each time, so the arrow narrowing below never
      // accumulates.
      myTabPagesRectangle = new Rectangle(ClientRectangle.Left + Padding.Left, ClientRectangle.Top + Padding.Top, ClientRectangle.Width - Padding.Horizontal, ClientRectangle.Height - Padding.Vertical);
      var width = 0;
      myLeftArrowEnabled = true;
      myRightArrowEnabled = true;

      MeasuredPage last = null;
      using (var g = CreateGraphics())
      {
        for (var i = myFirstPageIndex; i < myPages.Count; i++)
        {
          var page = new MeasuredPage(myPages[i], myThemedIconManager);
          last = page;
          var showCloseButton = page.Page.ShowCloseButton();
          // Pages without a close button still reserve the close-image padding.
          var closeImageSpace = showCloseButton ? (cCloseImagePadding + myCloseImage.Width) : cCloseImagePadding;
          page.SetPreferredSize(g, myPagePadding, closeImageSpace + PresentableItemMargin, GetRenderParams());
          width += page.Size.Width;
          myMeasuredPages.Add(page);
          // Measuring stops at the first tab that reaches the area width, so later pages are not
          // measured at all.
          if (width >= myTabPagesRectangle.Width)
            break;
          // Only reached when every remaining page fits, which means nothing is left to scroll to
          // on the right.
          if (i == myPages.Count - 1)
            myRightArrowEnabled = false;
        }
      }

      if (myFirstPageIndex == 0)
        myLeftArrowEnabled = false;

      if (width > myTabPagesRectangle.Width)
      {
        if (myShrinkToFit)
        {
          // Scales every tab by the control width over the total. Example: Width 200 and total 250
          // give k = 0.8, so a 100-pixel tab becomes 80.
          var k = (double)Width / width;
          foreach (var p in myMeasuredPages)
          {
            p.Size = new Size((int)(p.Size.Width * k), p.Size.Height);
          }
        }
        else
          myNeedScrollButtons = true;
      }
      else
        myNeedScrollButtons = myFirstPageIndex > 0;

      if (myNeedScrollButtons)
      {
        // Both arrows sit after the tabs, so the tab area loses two arrow widths.
        myTabPagesRectangle.Width -= 2 * SCROLL_ARROW_WIDTH;
      }

      var point = new Point(myTabPagesRectangle.Left, myTabPagesRectangle.Top);

      foreach (var page in myMeasuredPages)
      {
        page.Point = point;
        point.Offset(page.Size.Width, 0);
      }

      // Example with a left edge of 0 and tabs of 80, 90 and 70 in a 176-pixel area: the last tab
      // ends at 240, so 6 pixels are left for it. Below the minimum it is removed and the 90-pixel
      // tab, ending at 170, now fits; otherwise it is cut to 6 and marked reduced.
      while (last != null && last.Rectangle.Right > myTabPagesRectangle.Right)
      {
        var filled = last.Size.Width - (last.Rectangle.Right - myTabPagesRectangle.Right);
        var minSize = myPagePadding.Horizontal + myCloseImage.Width + 12 * 2;
        if (filled < minSize)
        {
          myMeasuredPages.Remove(last);
          if (myMeasuredPages.Count > 0)
            last = myMeasuredPages[myMeasuredPages.Count - 1];
          else
            last = null;
        }
        else
        {
          last.Size = new Size(filled, last.Size.Height);
          last.SizeReduced = true;
          last = null;
        }
      }

      foreach (var page in myMeasuredPages)
      {
        // Tabs taller than the area are trimmed so their bottom edge meets it.
        if (page.Rectangle.Bottom > myTabPagesRectangle.Bottom)
          page.Size = new Size(page.Size.Width, page.Size.Height - (page.Rectangle.Bottom - myTabPagesRectangle.Bottom));
      }

      RecalculateAnimations();
      Invalidate();
    }

    /// <summary>
    /// Each image adds or removes its page in turn, so the last image checked for a page decides
    /// whether it stays in the set. The timer is created when the first animated page appears and
    /// disposed when none remain.
    /// </summary>
    private void RecalculateAnimations()
    {
      foreach (var page in myPages)
        foreach (var presentableItemImage in page.Images)
          if (presentableItemImage.Icon is AnimatedIconId)
            myAnimations.Add(page);
          else
            myAnimations.Remove(page);

      if (!myAnimations.IsEmpty())
      {
        if (myAnimationTimer == null)
        {
          myAnimationTimer = new Timer {Interval = 100}; //10 fps
          myAnimationTimer.Tick += AnimateImages;
          myAnimationTimer.Start();
        }
      }
      else if (myAnimationTimer != null)
      {
        myAnimationTimer.Stop();
        myAnimationTimer.Dispose();
        myAnimationTimer = null;
      }
    }

    /// <summary>
    /// Repaints only the visible animated tabs, at the timer rate. Exceptions are logged so a
    /// failing frame does not escape the timer callback.
    /// </summary>
    private void AnimateImages(object sender, EventArgs e)
    {
      try
      {
        if (myAnimations.IsEmpty())
          return;
        foreach (var page in myMeasuredPages)
        {
          if (myAnimations.Contains(page.Page))
            Invalidate(page.Rectangle);
        }
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Runs when a drag hovers long enough: over a tab it activates it; over an enabled arrow it
    /// scrolls one page and re-queues itself, so holding still over an arrow keeps scrolling.
    /// Clearing the hover point at the end makes the next drag-over start a fresh wait.
    /// </summary>
    private void OnDragDropHover()
    {
      var page = PointToPage(myHoverLocation);
      if (page != null)
        ActivePage = page;
      else
      {
        if (myLeftArrowEnabled)
        {
          var rect = GetLeftArrowRect();
          if (rect.Contains(myHoverLocation))
          {
            ScrollLeft();
            myAlarm.Dispose();
            myAlarm = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().QueueAt("OnDragDropHover", TimeSpan.FromMilliseconds(SystemInformation.MouseHoverTime), OnDragDropHover);
            return;
          }
        }
        if (myRightArrowEnabled)
        {
          var rect = GetRightArrowRect();
          if (rect.Contains(myHoverLocation))
          {
            ScrollRight();
            myAlarm.Dispose();
            myAlarm = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().QueueAt("OnDragDropHover", TimeSpan.FromMilliseconds(SystemInformation.MouseHoverTime), OnDragDropHover);
          }
        }
      }
      myHoverLocation = Point.Empty;
    }

    private bool ActivatePrevious()
    {
      if (ActivePage == null && Pages.Count > 0)
      {
        // With no active page, stepping back starts at the last page.
        ActivePage = Pages[Pages.Count - 1];
        return true;
      }
      var index = Pages.IndexOf(ActivePage);
      // Stepping back from the first page returns false.
      if (index > 0)
      {
        ActivePage = Pages[index - 1];
        return true;
      }
      return false;
    }

    private bool ActivateNext()
    {
      if (ActivePage == null && Pages.Count > 0)
      {
        // With no active page, stepping forward starts at the first page.
        ActivePage = Pages[0];
        return true;
      }
      var index = Pages.IndexOf(ActivePage);
      if (index < Pages.Count - 1)
      {
        ActivePage = Pages[index + 1];
        return true;
      }
      return false;
    }

    /// <summary>
    /// Visible here means laid out by the last Recalculate, including a cut-off tab.
    /// </summary>
    private bool IsVisible(TabStripPage page)
    {
      if (!IsHandleCreated)
        return false;

      if (page == null)
        return false;

      foreach (var p in myMeasuredPages)
        if ((object)p.Page == (object)page)
          return true;

      return false;
    }

    private void ScrollRight()
    {
      // The index may reach Pages.Count, which lays out no tabs; EnsureVisible's loop relies on it
      // stopping there.
      if (myFirstPageIndex < myPages.Count)
        myFirstPageIndex++;
      Recalculate();
    }

    private void ScrollLeft()
    {
      if (myFirstPageIndex > 0)
        myFirstPageIndex--;
      Recalculate();
    }

    private Rectangle GetLeftArrowRect()
    {
      // Empty rectangles make every contains test fail when no arrows are shown.
      if (!myNeedScrollButtons)
        return Rectangle.Empty;
      // Arrows start at the narrowed tab area's right edge, left arrow first, each one pixel
      // narrower than its reserved slot.
      return new Rectangle(myTabPagesRectangle.Right, myTabPagesRectangle.Top, SCROLL_ARROW_WIDTH - 1, myTabPagesRectangle.Height - myTabPagesRectangle.Top);
    }

    private Rectangle GetRightArrowRect()
    {
      if (!myNeedScrollButtons)
        return Rectangle.Empty;
      return new Rectangle(myTabPagesRectangle.Right + SCROLL_ARROW_WIDTH, myTabPagesRectangle.Top, SCROLL_ARROW_WIDTH - 1, myTabPagesRectangle.Height - myTabPagesRectangle.Top);
    }

    private void OnPaintPage(Graphics g, MeasuredPage page, int index)
    {
      var rectangle = new Rectangle(page.Point, new Size(page.Size.Width, myTabPagesRectangle.Height));
      // The captured page is drawn as active during a press even if another page is active.
      var isActive = (object)myActivePage == (object)page.Page && myCapturePage == null || (object)myCapturePage == (object)page.Page;
      if (isActive)
        Renderer.DrawPageBackgroundActive(g, rectangle, page.Page, index);
      else
        Renderer.DrawPageBackground(g, rectangle, page.Page, index);

      var showCloseButton = page.Page.ShowCloseButton();
      var closeImageSpace = showCloseButton ? 18 : 0;

      var height = rectangle.Height - myPagePadding.Vertical;
      var drawingRectangle = new Rectangle(rectangle.Left + myPagePadding.Left + PresentableItemMargin, (int)(rectangle.Top + (rectangle.Height - height) / 2.0), rectangle.Width - myPagePadding.Horizontal - closeImageSpace, height);

      // Animated pages get a phase in seconds, offset by 0.2 s per tab index so neighbours are out
      // of step; tab 3 starts 0.6 s ahead. Null means draw the icon still.
      var animatedRectRenderers = !myAnimations.Contains(page.Page) ? (double?)null : (Environment.TickCount * 1e-3 + index * 200 * 1e-3);
      Renderer.DrawPresentableItem(g, drawingRectangle, page.Page, isActive, GetRenderParams(), animatedRectRenderers);

      // Only the active or captured tab shows a close glyph.
      if (isActive)
        if (showCloseButton)
        {
          var closeButtonRectangle = new Rectangle(rectangle.Left + rectangle.Width - myPagePadding.Right - closeImageSpace, rectangle.Top + myPagePadding.Top, closeImageSpace, rectangle.Height - myPagePadding.Vertical);
          Renderer.DrawCloseGlyph(g, closeButtonRectangle, myCloseButtonHotTrack);
        }
    }

    /// <summary>
    /// Finds the laid-out tab containing the point, or null for arrows, gaps or pages not laid out.
    /// </summary>
    private MeasuredPage GetMeasurePageAt(Point point)
    {
      foreach (var page in myMeasuredPages)
      {
        if (page.Rectangle.Contains(point))
          return page;
      }
      return null;
    }

    [CanBeNull]
    private MeasuredPage GetMeasurePage(TabStripPage page)
    {
      foreach (var p in myMeasuredPages)
      {
        if ((object)p.Page == (object)page)
          return p;
      }
      return null;
    }

    protected override void Dispose(bool disposing)
    {
      // Subscriptions and owned objects are released after the base control is disposed.
      base.Dispose(disposing);
      if (disposing)
      {
        myLifetimeDefinition.Terminate();
        // The active page's content control is not disposed here.
        foreach (var page in myPages)
          if ((object)page != (object)myActivePage)
            if (page.ContentControl != null)
              page.ContentControl.Dispose();
        myAlarm.Dispose();
        if (myAnimationTimer != null)
          myAnimationTimer.Dispose();
      }
    }

    protected virtual TabStripRenderer CreateRenderer(IThemedIconManager themedIconManager)
    {
      return new TabStripRenderer(myThemeManager, Dock == DockStyle.Bottom ? TabStripPageAlignment.Bottom : TabStripPageAlignment.Top, themedIconManager);
    }

    /// <summary>
    /// Exceptions from message handling are logged rather than passed on.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        base.WndProc(ref m);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    #region eventhandlers

    protected override void OnLayout(LayoutEventArgs levent)
    {
      base.OnLayout(levent);
      // Visibility is noted before re-layout so only a page that was shown is scrolled back into
      // view after a resize hides it.
      var isVisible = IsVisible(myActivePage);
      Recalculate();
      // Growing the control may leave free space, so it scrolls left to fill it.
      EnsureFillRectangle();
      if (isVisible && !IsVisible(myActivePage))
        EnsureVisible(myActivePage);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
      try
      {
        // Turning off drop on handle loss can fail; the error is logged and handle teardown
        // continues.
        AllowDrop = false;
      }
      catch (Exception ex)
      {
        Logger.LogException("Failed to unregister drop target", ex);
      }
      base.OnHandleDestroyed(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);
      // Recreating the handle keeps the existing layout; a first-time handle needs the layout
      // Recalculate skipped before.
      if (!RecreatingHandle)
      {
        Recalculate();
        EnsureVisible(myActivePage);
      }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);
      // Leaving the control clears all hover highlights.
      myLeftArrowHotTrack = false;
      myRightArrowHotTrack = false;
      myCloseButtonHotTrack = false;
      Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      // Hover flags are cleared first and set again only for the element under the pointer.
      myLeftArrowHotTrack = false;
      myRightArrowHotTrack = false;
      myCloseButtonHotTrack = false;

      // Reordering needs a left-button drag inside the tab area on a captured page with
      // AllowReorder on.
      if (e.Button == MouseButtons.Left && Capture && myTabPagesRectangle.Contains(e.Location) && myCapturePage != null && AllowReorder)
      {
        var capturedPage = GetMeasurePage(myCapturePage);
        if (capturedPage == null)
          return;
        // Walks slots the captured tab's width, each shifted by the width of the tab before it;
        // the first slot holding the pointer gives the target index, offset by the scroll position
        // to index into Pages.
        var rectangle = new Rectangle(myTabPagesRectangle.Left, myTabPagesRectangle.Top, capturedPage.Size.Width, capturedPage.Size.Height);
        var index = 0;
        foreach (var page in myMeasuredPages)
        {
          if (rectangle.Contains(e.Location))
          {
            myPages.Move(myCapturePage, index + myFirstPageIndex);
            Recalculate();
            return;
          }

          rectangle.X += page.Size.Width;
          index++;
        }
      }
      else if (e.Button == MouseButtons.None)
      {
        var leftArrowRect = GetLeftArrowRect();
        if (leftArrowRect.Contains(e.Location))
        {
          myLeftArrowHotTrack = myLeftArrowEnabled;
        }
        else
        {
          var rightArrowRect = GetRightArrowRect();
          if (rightArrowRect.Contains(e.Location))
          {
            myRightArrowHotTrack = myRightArrowEnabled;
          }
          else
          {
            var measurePageAt = GetMeasurePageAt(e.Location);
            if (measurePageAt != null)
            {
              if ((object)measurePageAt.Page == (object)myActivePage && measurePageAt.Page.ShowCloseButton())
              {
                // The hover test adds two pixels to the glyph width, so its rectangle sits
                // slightly left of the one used for clicks.
                var closeImageSpace = myCloseImage.Width + 2;
                var rectangle = new Rectangle(measurePageAt.Point, new Size(measurePageAt.Size.Width, myTabPagesRectangle.Height));
                var closeButtonRectangle = new Rectangle(rectangle.Left + rectangle.Width - myPagePadding.Right - closeImageSpace, rectangle.Top + myPagePadding.Top, myCloseImage.Width, rectangle.Height - myPagePadding.Vertical);
                if (closeButtonRectangle.Contains(e.Location))
                {
                  myCloseButtonHotTrack = true;
                }
              }
            }
          }
        }
      }
      Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Right)
      {
        // Right-button capture lets OnMouseUp decide whether to raise the context menu request.
        Capture = true;
        var page = PointToPage(e.Location);
        if (page != null)
        {
          // Disabled tabs release capture and are neither activated nor captured.
          if (page.IsDisabled)
          {
            Capture = false;
            return;
          }
          ActivePage = page;
        }
      }
      else if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle && myCloseOnMiddleClick)
      {
        Capture = true;
        if (myTabPagesRectangle.Contains(e.Location))
        {
          var page = GetMeasurePageAt(e.Location);
          if (page != null)
          {
            if (page.Page.IsDisabled)
            {
              Capture = false;
              return;
            }
            // The press only marks the tab; click or close happens on release over the same tab.
            myCapturePage = page.Page;
            Invalidate();
          }
        }
      }
    }

    protected override void OnDragOver(DragEventArgs e)
    {
      base.OnDragOver(e);
      var point = PointToClient(new Point(e.X, e.Y));
      // Moves within the system hover size keep the pending hover; a larger move restarts the wait
      // at the new point.
      if (!myHoverLocation.IsEmpty)
      {
        var dragSize = SystemInformation.MouseHoverSize; 
        if ((Math.Abs(myHoverLocation.X - point.X) < dragSize.Width) && (Math.Abs(myHoverLocation.Y - point.Y) < dragSize.Height))
          return;
        myAlarm.Dispose();
      }
      myHoverLocation = point;
      myAlarm.Dispose();
      myAlarm = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().QueueAt("OnDragDropHover", TimeSpan.FromMilliseconds(SystemInformation.MouseHoverTime), OnDragDropHover);
    }

    protected override void OnDragLeave(EventArgs e)
    {
      base.OnDragLeave(e);
      // Leaving the drag cancels any pending hover action.
      myHoverLocation = Point.Empty;
      myAlarm.Dispose();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
      base.OnMouseDoubleClick(e);
      var page = PointToPage(e.Location);
      // The page, not the strip, is passed as the sender.
      if (page != null && TabDoubleClicked != null)
        TabDoubleClicked(page, e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      if (ProcessCmdKey(keyData))
        return true;
      return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      try
      {
        if (e.Button == MouseButtons.Right)
        {
          // A context menu is only requested if the right press started here and is released over
          // a tab.
          if (Capture)
          {
            Capture = false;
            if (ClientRectangle.Contains(e.Location))
            {
              var page = PointToPage(e.Location);
              if (page != null)
                if (ContextMenuRequested != null)
                  ContextMenuRequested(this, new ContextMenuEventArgs(e.Location, true));
            }
          }
        }
        else if (Capture)
        {
          if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle && myCloseOnMiddleClick)
          {
            if (myTabPagesRectangle.Contains(e.Location))
            {
              var page = GetMeasurePageAt(e.Location);
              if (page != null)
              {
                var p = page.Page;
                // Release must be over the same tab that was pressed, so dragging off a tab
                // cancels its click.
                if ((object)p == (object)myCapturePage)
                {
                  var rectangle = new Rectangle(page.Point, new Size(page.Size.Width, myTabPagesRectangle.Height));
                  var closeButtonLeft = rectangle.Left + rectangle.Width - myPagePadding.Right - myCloseImage.Width;
                  var closeButtonRectangle = new Rectangle(closeButtonLeft, rectangle.Top + myPagePadding.Top, myCloseImage.Width, rectangle.Height - myPagePadding.Vertical);
                  // A middle release closes anywhere on the tab; a left release closes only on the
                  // glyph of the active page, and otherwise clicks the page.
                  if (e.Button == MouseButtons.Middle || closeButtonRectangle.Contains(e.Location) && (object)myActivePage == (object)myCapturePage)
                  {
                    // CanClose can refuse, leaving the tab open.
                    if (p.CanClose())
                      p.Close();
                  }
                  else
                    p.PerformClick();
                  Invalidate();
                }
              }
            }
            else
            {
              // Arrows act on release outside the tab area, and only when enabled.
              var leftArrowRect = GetLeftArrowRect();
              if (leftArrowRect.Contains(e.Location) && myLeftArrowEnabled)
                ScrollLeft();
              else
              {
                var rightArrowRect = GetRightArrowRect();
                if (rightArrowRect.Contains(e.Location) && myRightArrowEnabled)
                  ScrollRight();
              }
            }
          }
        }
      }
      finally
      {
        // Runs even when a handler throws, so no capture or captured page outlives the button
        // press.
        myCapturePage = null;
        Capture = false;
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      // Background and arrows are drawn before the clip is set, so the arrows outside the tab area
      // are not clipped.
      Renderer.DrawBackground(e.Graphics, ClientRectangle);
      Renderer.DrawArrow(e.Graphics, GetLeftArrowRect(), ArrowDirection.Left, myLeftArrowEnabled, myLeftArrowHotTrack);
      Renderer.DrawArrow(e.Graphics, GetRightArrowRect(), ArrowDirection.Right, myRightArrowEnabled, myRightArrowHotTrack);
      e.Graphics.SetClip(myTabPagesRectangle);
      // The loop index is the position among visible tabs, not the index in Pages; it drives the
      // animation phase and the renderer.
      for (var i = 0; i < myMeasuredPages.Count; i++)
      {
        var page = myMeasuredPages[i];
        OnPaintPage(e.Graphics, page, i);
      }
    }

    /// <summary>
    /// Raised on right-button release over a tab, with the strip as sender.
    /// </summary>
    public EventHandler<ContextMenuEventArgs> ContextMenuRequested;
    private readonly IThemedIconManager myThemedIconManager;

    #endregion
  }
}
