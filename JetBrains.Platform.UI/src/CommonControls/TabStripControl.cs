/*
 * Combines a TabStrip header with a content panel that shows the active page's control, or
 * EmptyControl when there is no active page or the page has no content. InitializeComponent builds
 * the strip and panel and subscribes ActiveContentChanged to the strip's page and content change
 * events; that handler swaps the single control hosted in the panel. Most layout and behavior
 * properties forward to the strip, and PageAlignment docks it to the top or bottom. Font changes
 * recompute the strip height, and command keys reach the strip before the base control.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Interop;

namespace JetBrains.CommonControls
{
  public class TabStripControl : JetBrains.UI.CommonControls.SafeUserControl
  {
    /// <summary>
    /// Design sizes used only for the initial layout in InitializeComponent.
    /// </summary>
    private const int myDefaultWidth = 445;
    private const int myDefaultHeight = 23;
    /// <summary>
    /// Used only by ToString; null when the single-argument constructor was used.
    /// </summary>
    private readonly string myTitle;

    public TabStripControl([NotNull] IThemedIconManager themedIconManager)
    {
      // CreateCoreTabStrip is virtual and runs here, before a subclass constructor body, so an
      // override must not rely on fields that the subclass sets.
      InitializeComponent(themedIconManager);
    }

    public TabStripControl([NotNull] string title, [NotNull] IThemedIconManager themedIconManager) : this(themedIconManager)
    {
      myTitle = title;
    }

    protected virtual TabStrip CreateCoreTabStrip([NotNull] IThemedIconManager themedIconManager)
    {
      return new TabStrip(themedIconManager, true);
    }

    /// <summary>
    /// The larger of a 16-pixel icon scaled by DPI plus 2 and the height of "Xj" in the current
    /// font plus 8. For example, at DPI factor 1.5 with 15-pixel text this is max(26, 23) = 26. The
    /// double result is truncated by the int cast.
    /// </summary>
    protected virtual int DefaultStripHeight
    {
      get { return (int) Math.Max(16*DpiUtil.DpiFactor + 2, TextRenderer.MeasureText("Xj", Font, new Size(int.MaxValue, int.MaxValue)).Height + 8); }
    }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      // Keeps the width and recomputes only the height from the new font.
      myTabStrip.Size = new Size(myTabStrip.Size.Width, DefaultStripHeight);
      myContentPanel.Location = new Point(0, DefaultStripHeight);
      // Passing true repaints the child controls as well.
      this.Invalidate(true);
    }

    #region Properties

    public Control EmptyControl
    {
      get { return myEmptyControl; }
      set
      {
        if (myEmptyControl == value)
          return;

        myEmptyControl = value;

        // Refreshes only when nothing is shown or the active page has no content; an active page
        // with content keeps its control.
        if (myCurrentControl == null || ActivePage == null || ActivePage.ContentControl == null)
          ActiveContentChanged(this, EventArgs.Empty);
      }
    }

    public Padding PagePadding
    {
      get { return myTabStrip.PagePadding; }
      set { myTabStrip.PagePadding = value; }
    }

    public TabStripPageAlignment PageAlignment
    {
      get { return myAlignment; }
      set
      {
        myAlignment = value;

        // Both alignments put a 3-pixel gap on the strip's outer edge. Any other value throws.
        switch (myAlignment)
        {
        case TabStripPageAlignment.Top:
          myTabStrip.Dock = DockStyle.Top;
          myTabStrip.Padding = new Padding(0, 3, 0, 0);
          myContentPanel.Padding = new Padding(0);
          break;
        case TabStripPageAlignment.Bottom:
          myTabStrip.Dock = DockStyle.Bottom;
          myTabStrip.Padding = new Padding(0, 0, 0, 3);
          myContentPanel.Padding = new Padding(0);
          break;
        default:
          throw new ArgumentOutOfRangeException();
        }
      }
    }

    public bool ShrinkToFit
    {
      get { return myTabStrip.ShrinkToFit; }
      set { myTabStrip.ShrinkToFit = value; }
    }

    public bool AllowReorder
    {
      get { return myTabStrip.AllowReorder; }
      set { myTabStrip.AllowReorder = value; }
    }

    public bool CloseOnMiddleClick
    {
      get { return myTabStrip.CloseOnMiddleClick; }
      set { myTabStrip.CloseOnMiddleClick = value; }
    }

    public TabStripPageCollection Pages
    {
      get { return myTabStrip.Pages; }
    }

    public TabStripPage ActivePage
    {
      get { return myTabStrip.ActivePage; }
      set { myTabStrip.ActivePage = value; }
    }

    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      return myTabStrip.GetTooltip(lifetime, point);
    }

    public event EventHandler ActivePageChanged
    {
      add { myTabStrip.ActivePageChanged += value; }
      remove { myTabStrip.ActivePageChanged -= value; }
    }

    public event EventHandler ActivePageContentChanged
    {
      add { myTabStrip.ActivePageContentChanged += value; }
      remove { myTabStrip.ActivePageContentChanged -= value; }
    }

    #endregion

    /// <summary>
    /// Goes through screen coordinates because the strip's client origin differs from this
    /// control's.
    /// </summary>
    public TabStripPage PointToPage(Point clientPoint)
    {
      var screenPoint = PointToScreen(clientPoint);
      return myTabStrip.PointToPage(myTabStrip.PointToClient(screenPoint));
    }

    /// <summary>
    /// The control now hosted in the content panel; ActiveContentChanged compares against it to
    /// skip redundant swaps.
    /// </summary>
    private Control myCurrentControl;
    protected Panel myContentPanel;
    protected TabStrip myTabStrip;
    private Control myEmptyControl;
    private TabStripPageAlignment myAlignment;

    /// <summary>
    /// The panel is added before the strip. WinForms docks controls in reverse z-order, so the
    /// Top-docked strip claims its edge first and the Fill panel takes the remaining space.
    /// </summary>
    private void InitializeComponent([NotNull] IThemedIconManager themedIconManager)
    {
      myTabStrip = CreateCoreTabStrip(themedIconManager);
      myContentPanel = new ContentPanel();
      SuspendLayout();

      // myTabStrip
      myTabStrip.Dock = DockStyle.Top;
      myTabStrip.Location = new Point(0, 0);
      myTabStrip.Name = "myTabStrip";
      myTabStrip.PagePadding = new Padding(2);
      myTabStrip.ShrinkToFit = false;

      myTabStrip.Size = new Size(myDefaultWidth, DefaultStripHeight);

      myTabStrip.TabIndex = 0;
      myTabStrip.Text = "myTabStrip";
      myTabStrip.ActivePageChanged += ActiveContentChanged;
      myTabStrip.ActivePageContentChanged += ActiveContentChanged;
      myTabStrip.ContextMenuRequested += OnContextMenuRequested;
      myTabStrip.TabDoubleClicked += OnDoubleClick;

      // myContentPanel
      myContentPanel.Dock = DockStyle.Fill;
      myContentPanel.Location = new Point(0, DefaultStripHeight);
      myContentPanel.Name = "myContentPanel";
      myContentPanel.Size = new Size(myDefaultWidth, 299);
      myContentPanel.TabIndex = 1;
      myContentPanel.BackColor = SystemColors.ButtonShadow;
      myContentPanel.Padding = new Padding(0);

      Controls.Add(myContentPanel);
      Controls.Add(myTabStrip);

      Name = "TabStripControl";
      Size = new Size(myDefaultWidth, 323);
      ResumeLayout(true);
    }

    /// <summary>
    /// Enables user painting inside WM_PAINT with double buffering, which reduces flicker when
    /// content is swapped.
    /// </summary>
    private class ContentPanel : Panel
    {
      public ContentPanel()
      {
        SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        SetStyle(ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.DoubleBuffer, true);
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
      }
    }

    #region Event Members

    /// <summary>
    /// A compare-and-swap loop adds and removes handlers. If another thread changed the delegate
    /// between the read and the swap, the loop retries, so concurrent subscriptions are not lost.
    /// </summary>
    public event EventHandler TabDoubleClick
    {
      add
      {
        EventHandler current;
        EventHandler currentOriginal;
        do
        {
          currentOriginal = myTabDoubleClick;
          current = (EventHandler) Delegate.Combine(currentOriginal, value);
        } while (Interlocked.CompareExchange(ref myTabDoubleClick, current, currentOriginal) != currentOriginal);
      }
      remove
      {
        EventHandler current;
        EventHandler currentOriginal;
        do
        {
          currentOriginal = myTabDoubleClick;
          current = (EventHandler) Delegate.Remove(currentOriginal, value);
        } while (Interlocked.CompareExchange(ref myTabDoubleClick, current, currentOriginal) != currentOriginal);
      }
    }

    private EventHandler myTabDoubleClick;

    private void OnDoubleClick(object sender, EventArgs e)
    {
      // Copies the field to a local so that a concurrent unsubscribe cannot null it between the
      // check and the call; the strip's sender is passed through unchanged.
      var dlg = myTabDoubleClick;
      if (dlg != null)
        dlg(sender, e);
    }

    /// <summary>
    /// Empty hook for the strip's context-menu request; subclasses override it to act on the
    /// request.
    /// </summary>
    protected virtual void OnContextMenuRequested(object sender, JetBrains.UI.ContextMenuEventArgs e)
    {
    }

    #endregion

    /// <summary>
    /// Picks the active page's content and falls back to EmptyControl. It returns early when that
    /// control is already shown, including when both are null. The new control is added and
    /// selection moves to its first tab stop before the old control is removed. All of this happens
    /// inside suspended layout, so the panel lays out once.
    /// </summary>
    private void ActiveContentChanged(object sender, EventArgs e)
    {
      var newControl = (ActivePage != null ? ActivePage.ContentControl : null) ?? myEmptyControl;
      if (newControl == myCurrentControl)
        return;

      myContentPanel.SuspendLayout();
      if (newControl != null)
      {
        newControl.Dock = DockStyle.Fill;
        myContentPanel.Controls.Add(newControl);
        myContentPanel.SelectNextControl(null, true, true, true, false);
      }
      if (myCurrentControl != null)
        myContentPanel.Controls.Remove(myCurrentControl);
      myCurrentControl = newControl;
      myContentPanel.ResumeLayout(true);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Keys that the strip reports as handled are not passed to the base control.
      if (myTabStrip.ProcessCmdKey(keyData))
        return true;
      return base.ProcessCmdKey(ref msg, keyData);
    }

    public override string ToString()
    {
      // A null title concatenates as an empty string.
      return base.ToString() + ", Title: " + myTitle;
    }
  }
}
