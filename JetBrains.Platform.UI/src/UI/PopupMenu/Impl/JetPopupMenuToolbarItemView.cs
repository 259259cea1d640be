/*
 * A single windowless toolbar button inside a popup menu. It measures, lays out and paints one
 * IToolBarItemInfo presentation, with a selection or checked fill, and builds tooltip text with
 * the shortcut appended. The constructor validates its input, then InitShortcuts builds the
 * shortcut and tooltip texts and InitDataFlow turns presentation, checked and selection changes
 * into GottenDirty and WantsResize. The owning toolbar calls GetDesiredSize and then SetBounds;
 * SetBounds computes the local rectangles that Paint draws into, so Paint relies on SetBounds
 * having run first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.UI.Theming;
using JetBrains.Util;
namespace JetBrains.UI.PopupMenu.Impl
{
  using RichText = JetBrains.UI.RichText.RichText;

  public class JetPopupMenuToolbarItemView : IWindowlessControl, IConstrainableControl, ITooltipProvider
  {
    public static class Dim
    {
      /// <summary>
      /// Gap between the selection border and the presentation on each side; GetDesiredSize adds it
      /// twice per axis and SetBounds subtracts it twice.
      /// </summary>
      public static readonly Size Padding = new Size(2, 2);
    }

    /// <summary>
    /// Filled by SetBounds in local coordinates, with the origin at the item's top-left corner
    /// rather than at Bounds.Location.
    /// </summary>
    protected Rectangle RPresentation;
    /// <summary>
    /// Specifies where the presentation is "floating", i.e. not tight (because the presentation may have different height from the item).
    /// </summary>
    protected Rectangle RPresentationPlace;
    /// <summary>
    /// Border strips of RTotal filled with the selection border colour; stays null until SetBounds
    /// runs.
    /// </summary>
    protected Rectangle[] RRSelectionBorder;
    protected Rectangle RSelectionBody;
    protected Rectangle RTotal;
    [NotNull]
    protected readonly IToolBarItemInfo myExternalInfo;

    protected readonly Keys myShortcut;

    [NotNull]
    protected RichText myShortcutText;

    [NotNull]
    protected readonly JetPopupMenuToolbarView myToolbar;

    [NotNull]
    protected readonly RichText myTooltipText;

    [NotNull]
    protected RichText myTooltipTextWithShortcut;

    private readonly ITheming myTheming;
    /// <summary>
    /// Position in the toolbar's coordinates; Paint shifts the origin here so the local rectangles
    /// line up.
    /// </summary>
    private Rectangle myBounds;

    [NotNull]
    private readonly ISimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");

    [NotNull]
    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");


    /// <summary>
    /// Driven by the toolbar's SelectedItem through InitDataFlow; each change raises GottenDirty.
    /// </summary>
    public readonly Property<bool> IsSelected = new Property<bool>("IsSelected");


    public JetPopupMenuToolbarItemView([NotNull] JetPopupMenuToolbarView toolbar, [NotNull] IToolBarItemInfo externalinfo, ITheming theming)
    {
      if (toolbar == null) throw new ArgumentNullException("toolbar");
      if (externalinfo == null) throw new ArgumentNullException("externalinfo");

      myToolbar = toolbar;
      myExternalInfo = externalinfo;
      myTheming = theming;

      // InitDataFlow, GetDesiredSize and SetBounds all dereference Presentation, so a missing
      // presentation is rejected up front.
      if (externalinfo.Presentation == null)
        throw new InvalidOperationException(String.Format("The presentation must be specified."));

      // A null tooltip becomes empty text so the checks in InitShortcuts and GetTooltip see one
      // empty case.
      myTooltipText = externalinfo.TooltipText ?? (RichText)"";
      myShortcut = externalinfo.Shortcut;
      // InitShortcuts reads myTooltipText and myShortcut, so both must already be assigned.
      InitShortcuts();
      InitDataFlow();
    }

    public IToolBarItemInfo ExternalInfo
    {
      [DebuggerStepThrough]
      get { return myExternalInfo; }
    }

    public Keys Shortcut
    {
      [DebuggerStepThrough]
      get { return myShortcut; }
    }

    [NotNull]
    public RichText ShortcutText
    {
      [DebuggerStepThrough]
      get { return myShortcutText; }
    }

    [NotNull]
    public JetPopupMenuToolbarView Toolbar
    {
      [DebuggerStepThrough]
      get { return myToolbar; }
    }

    [NotNull]
    public RichText TooltipText
    {
      [DebuggerStepThrough]
      get { return myTooltipText; }
    }

    [NotNull]
    public RichText TooltipTextWithShortcut
    {
      [DebuggerStepThrough]
      get { return myTooltipTextWithShortcut; }
    }

    /// <summary>
    /// Fires Clicked with the menu's document and always reports success, which ExecuteSelectedItem
    /// passes on as the key's handled state.
    /// </summary>
    public bool Execute()
    {
      myExternalInfo.Clicked.Fire(this.Toolbar.MenuView.Document);
      return true;
    }

    /// <summary>
    /// x is relative to the item's left edge. With Width 20, x = -1 gives -1 (left), x = 20 gives 1
    /// (right), and x = 19 gives 0 (inside); the toolbar's binary search relies on this.
    /// </summary>
    public int HitTestHorizontal(int x)
    {
      if (x < 0)
        return -1;

      if (x >= Bounds.Width)
        return 1;

      return 0;
    }

    protected void InitShortcuts()
    {
      myShortcutText = (RichText)(myShortcut == Keys.None
        ? ""
        : ShortcutUtil.GetBindingsString(new SingleShortcut(new KeyboardShortcut(myShortcut))));

      // With no tooltip the result stays empty even if a shortcut exists. With no shortcut the
      // tooltip instance itself is reused. Otherwise a clone is extended, so "Copy" with shortcut
      // text "Ctrl+C" becomes "Copy (Ctrl+C)" while myTooltipText is left unchanged.
      if (RichText.IsNullOrEmpty(myTooltipText))
      {
        myTooltipTextWithShortcut = (RichText)"";
        return;
      }

      if (RichText.IsNullOrEmpty(myShortcutText))
      {
        myTooltipTextWithShortcut = myTooltipText;
        return;
      }

      myTooltipTextWithShortcut = myTooltipText.Clone();
      myTooltipTextWithShortcut.Append(" (", TextStyle.Default);
      myTooltipTextWithShortcut.Append(myShortcutText);
      myTooltipTextWithShortcut.Append(")", TextStyle.Default);
    }

    private void InitDataFlow()
    {
      // A presentation change may alter the measured size, so it asks for relayout as well as a
      // repaint.
      ExternalInfo.Presentation.Change.FlowInto(WantsResize);
      ExternalInfo.Presentation.Change.FlowInto(GottenDirty);
      ExternalInfo.IsChecked.Change.FlowInto(GottenDirty);

      IsSelected.Change.FlowInto(GottenDirty);
      // Compared by reference, so IsSelected is true only while this exact view is the toolbar's
      // SelectedItem.
      Toolbar.SelectedItem.FlowInto(IsSelected, value => value == this);
    }

    #region Implementation of ITooltipProvider

    /// <summary>
    /// Returns null outside the item or when there is no text; otherwise the tooltip docks below or
    /// above the current mouse position.
    /// </summary>
    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      if (!Bounds.Contains(point)) return null;
      if (RichText.IsNullOrEmpty(TooltipTextWithShortcut)) return null;

      var tooltip = new TooltipInfo(TooltipTextWithShortcut, Bounds);
      var rect = StaticAnchoringRect.FromCurrentMousePosition(lifetime);
      tooltip.Layouter = new DockingLayouter(lifetime, rect, Anchoring2D.AnchorBottomOrTop, 2, true);

      return tooltip;
    }

    #endregion

    #region Implementation of IConstrainableControl

    /// <summary>
    /// Measures at 96 dpi. The result grows by the selection border and padding on both sides, so a
    /// 16x16 presentation with padding 2 needs 20 plus twice the border width, before being clamped
    /// to limit.
    /// </summary>
    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      IPresentableItem presentableItem = ExternalInfo.Presentation.Value;
      Size res = PresentableItemRenderer.Measure(gc.Graphics, presentableItem, myToolbar.ToolbarRenderParams, myTheming, RasterizationResolution.DeviceIndependent96dpi);

      // An empty measurement renames the presentation itself to "Unnamed" before measuring again,
      // so the change is seen by everything that shares that presentable item.
      if (res.IsCollapsed())
      {
        presentableItem.RichText = "Unnamed";
        res = PresentableItemRenderer.Measure(gc.Graphics, presentableItem, myToolbar.ToolbarRenderParams, myTheming, RasterizationResolution.DeviceIndependent96dpi);
      }

      return (JetPopupMenuItemView.Dim.SelectionBorder + Dim.Padding + res + Dim.Padding + JetPopupMenuItemView.Dim.SelectionBorder).Constrain(limit);
    }

    public void Paint(Graphics g)
    {
      using (g.PushOrigin(Bounds.Location))
      {
        // The checked fill wins over the selection fill; the border is drawn whenever either state
        // holds.
        if (IsSelected.Value || ExternalInfo.IsChecked.Value)
        {
          if (ExternalInfo.IsChecked.Value)
          {
            JetPopupMenuView.ColorSet.FillRectangles(g, Toolbar.MenuView.Colors.CheckedAndSelectedFillTop, Toolbar.MenuView.Colors.CheckedAndSelectedFillCenter, Toolbar.MenuView.Colors.CheckedAndSelectedFillBottom, Orientation.Vertical, RSelectionBody);
          }
          else
          {
            JetPopupMenuView.ColorSet.FillRectanglesThreeStopsFourColors(g, Toolbar.MenuView.Colors.SelectionFillTop, Toolbar.MenuView.Colors.SelectionFillCenterTop, Toolbar.MenuView.Colors.SelectionFillCenterBottom, Toolbar.MenuView.Colors.SelectionFillBottom, Orientation.Vertical, RSelectionBody);
          }

          using (Brush brush = new SolidBrush(g.GetNearestColor(Toolbar.MenuView.Colors.SelectionBorder)))
          {
            g.FillRectangles(brush, RRSelectionBorder);
          }
        }

        // SetBounds collapses this rectangle when the bounds are too small for the border and
        // padding, and then nothing is rendered.
        if (!RPresentation.IsCollapsed())
        {
          PresentableItemRenderer.Render(g, ExternalInfo.Presentation.Value, RPresentation, myToolbar.ToolbarRenderParams, myTheming, RasterizationResolution.DeviceIndependent96dpi);
        }
      }
    }

    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      myBounds = bounds;
      RTotal = new Rectangle(default(Point), bounds.Size);
      // The presentation place is RTotal shrunk by border plus padding on every side.
      RPresentationPlace = new Rectangle(RTotal.Location + JetPopupMenuItemView.Dim.SelectionBorder + Dim.Padding, RTotal.Size - JetPopupMenuItemView.Dim.SelectionBorder - JetPopupMenuItemView.Dim.SelectionBorder - Dim.Padding - Dim.Padding);
      // A negative width or height means the border and padding alone do not fit, so both
      // rectangles are emptied.
      if (RPresentationPlace.Width < 0 || RPresentationPlace.Height < 0)
      {
        RPresentationPlace = RPresentation = Rectangle.Empty;
      }
      else
      {
        Size s = PresentableItemRenderer.Measure(gc.Graphics, ExternalInfo.Presentation.Value, myToolbar.ToolbarRenderParams, myTheming,
                                          RasterizationResolution.DeviceIndependent96dpi);
        RPresentation = new Rectangle(RPresentationPlace.Location, s);
        // Centres the measured presentation in its place with integer halving: a place 20 wide
        // holding 15 gives an offset of 2.
        RPresentation.Location += new Size((RPresentationPlace.Width - RPresentation.Width) / 2, (RPresentationPlace.Height - RPresentation.Height) / 2);
      }

      RRSelectionBorder = RTotal.GetBorder(JetPopupMenuItemView.Dim.SelectionBorder);

      RSelectionBody = RTotal.Deflate(JetPopupMenuItemView.Dim.SelectionBorder);
    }

    /// <summary>
    /// Intentionally empty; all layout happens in SetBounds.
    /// </summary>
    public void SetLayout(LayoutResult layout) { }

    public bool AutoActivate { get; set; }

    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    #endregion

    public ISimpleSignal GottenDirty
    {
      [DebuggerStepThrough]
      get { return myGottenDirty; }
    }

    public ISimpleSignal WantsResize
    {
      [DebuggerStepThrough]
      get { return myWantsResize; }
    }
  }
}
