/*
 * A horizontal strip of toolbar buttons inside a popup menu. It mirrors the document's
 * ToolbarButtons into item views, lays them out from left to right, routes mouse and keyboard
 * input to selection and execution, and merges the item views' repaint and resize signals into its
 * own. Selection lives in SelectedIndex, where -1 means none. SelectedIndex is validated and flows
 * into SelectedItem, which each item view watches to set its IsSelected. Shortcut keys are looked
 * up through myMapKeysToItems, which is kept in step with the list. Every subscription ends with
 * the constructor's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.UI.Tooltips;
using JetBrains.UI.Theming;
using JetBrains.Annotations;
namespace JetBrains.UI.PopupMenu.Impl
{
  public class JetPopupMenuToolbarView : IWindowlessControl, IConstrainableControl, ITooltipProvider
  {
    /// <summary>
    /// Built from the menu's colours and shared by every item view for measuring and rendering.
    /// </summary>
    protected RenderParams myToolbarRenderParams;

    [NotNull]
    protected readonly JetPopupMenuView myMenuView;

    /// <summary>
    /// Maps a shortcut to its item view; filled and emptied in InitDataFlow and read by OnKeyDown.
    /// Items with Keys.None are never stored.
    /// </summary>
    protected readonly Dictionary<Keys, JetPopupMenuToolbarItemView> myMapKeysToItems = new Dictionary<Keys, JetPopupMenuToolbarItemView>();

    private Rectangle myBounds;

    [NotNull]
    private readonly ISimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");

    private readonly ListEvents<JetPopupMenuToolbarItemView> myItemViews = new ListEvents<JetPopupMenuToolbarItemView>("ToolbarItemViews");

    [NotNull]
    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

    /// <summary>
    /// -1 means nothing is selected; BeforeChange rejects anything outside -1 to Count - 1.
    /// </summary>
    public readonly Property<int> SelectedIndex = new Property<int>("SelectedIndex", -1);

    public readonly Property<JetPopupMenuToolbarItemView> SelectedItem = new Property<JetPopupMenuToolbarItemView>("SelectedItem", null);

    public JetPopupMenuToolbarView([NotNull] Lifetime lifetime, [NotNull] JetPopupMenuView menuview, ITheming theming)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (menuview == null) throw new ArgumentNullException("menuview");

      this.myMenuView = menuview;

      this.myToolbarRenderParams = new RenderParams
                           {
                             NeutralForegroundColor = menuview.Colors.Text,
                             ExpectedBackgroundColorHint = menuview.Colors.TitleRowCenter
                           };

      InitDataFlow(lifetime, theming);
    }

    public RenderParams ToolbarRenderParams
    {
      [DebuggerStepThrough]
      get { return myToolbarRenderParams; }
    }

    [NotNull]
    public IListEvents<JetPopupMenuToolbarItemView> ItemViews
    {
      [DebuggerStepThrough]
      get { return myItemViews; }
    }

    [NotNull]
    public IListEvents<IToolBarItemInfo> Items
    {
      [DebuggerStepThrough]
      get { return MenuView.Document.ToolbarButtons; }
    }

    public JetPopupMenuView MenuView
    {
      [DebuggerStepThrough]
      get { return myMenuView; }
    }

    /// <summary>
    /// Returns false when nothing is selected. Fires BeforeExecuteAction before the item runs. Any
    /// exception is logged and turned into false, so the key stays unhandled.
    /// </summary>
    public bool ExecuteSelectedItem()
    {
      try
      {
        JetPopupMenuToolbarItemView itemview = SelectedItem.Value;
        if (itemview == null) return false;
        MenuView.Document.BeforeExecuteAction.Fire();
        return itemview.Execute();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return false;
      }
    }

    public void OnKeyDown(KeyEventArgs e)
    {
      switch (e.KeyData)
      {
        // Tab moves forward: from no selection to 0, then to each next item. With 3 items the
        // sequence is -1, 0, 1, 2, -1, and the last step leaves the key unhandled so focus can
        // move past the toolbar.
        case Keys.Tab :
          if (ItemViews.Count == 0)
          {
            e.Handled = false;
            return;
          }
          if (SelectedIndex.Value == -1)
          {
            SelectedIndex.Value = 0;
            e.Handled = true;
            return;
          }
          if (SelectedIndex.Value < ItemViews.Count - 1)
          {
            ++SelectedIndex.Value;
            e.Handled = true;
            return;
          }
          SelectedIndex.Value = -1;
          e.Handled = false;
          return;
        // The backward counterpart of Tab: from no selection to the last item, then to each
        // previous one, and from the first item back to -1 with the key unhandled.
        case Keys.Tab | Keys.LButton | Keys.Shift :
          if (ItemViews.Count == 0)
          {
            e.Handled = false;
            return;
          }
          if (SelectedIndex.Value == -1)
          {
            SelectedIndex.Value = ItemViews.Count - 1;
            e.Handled = true;
            return;
          }
          if (SelectedIndex.Value > 0)
          {
            --SelectedIndex.Value;
            e.Handled = true;
            return;
          }
          SelectedIndex.Value = -1;
          e.Handled = false;
          return;
      }

      JetPopupMenuToolbarItemView itemview;
      // For any other key, a matching shortcut selects its item and executes it, and Handled takes
      // the execution result.
      if (myMapKeysToItems.TryGetValue(e.KeyData, out itemview))
      {
        SelectedIndex.Value = myItemViews.IndexOf(itemview);
        e.Handled = ExecuteSelectedItem();
      }
    }

    public void OnMouseLeave(EventArgs e)
    {
      SelectedIndex.Value = -1;
    }

    public void OnMouseMove(MouseEventArgs e)
    {
      // Selects the item under the pointer, or none when the pointer is over a gap or outside the
      // strip.
      SelectedIndex.Value = GetHitItemIndex(e.Location);
    }

    /// <summary>
    /// A binary search that relies on SetBounds placing the items left to right in list order. With
    /// items at X 0, 20 and 40, each 20 wide, pt.X 45 first probes item 1 (offset 25, past it),
    /// then item 2 (offset 5, inside) and returns 2.
    /// </summary>
    protected int GetHitItemIndex(Point pt)
    {
      if (!Bounds.Contains(pt))
        return -1;
      if (ItemViews.Count == 0)
        return -1;
      {
        int low = 0;
        int high = ItemViews.Count - 1;
        while (low <= high)
        {
          int mid = (low + high)/2;
          int hit = myItemViews[mid].HitTestHorizontal(pt.X - myItemViews[mid].Bounds.X);
          if (hit < 0)
          {
            high = mid - 1;
            continue;
          }
          if (hit > 0)
          {
            low = mid + 1;
            continue;
          }
          return mid;
        }
      }
      return -1;
    }

    private void InitDataFlow(Lifetime lifetime, ITheming theming)
    {
      // Each button added to the document becomes a new item view in the same position.
      MenuView.Document.ToolbarButtons
        .FlowInto(lifetime, myItemViews, arg => new JetPopupMenuToolbarItemView(this, arg, theming));

      // The per-item lifetime ends signal forwarding when that view is removed.
      myItemViews
        .ForEachItem(lifetime, 
          (lifeView, view)=>
          {
            view.GottenDirty.FlowInto(lifeView, GottenDirty);
            view.WantsResize.FlowInto(lifeView, WantsResize);
          });

      myItemViews.AddRemove.Advise_Add(lifetime, args =>
        {
          // Buttons without a shortcut are not mapped. A second button with the same shortcut
          // throws, naming both buttons.
          if (args.Value.Shortcut == Keys.None)
            return;
          JetPopupMenuToolbarItemView existingview;
          if (myMapKeysToItems.TryGetValue(args.Value.Shortcut, out existingview))
          {
            throw new InvalidOperationException(string.Format("There are two toolbar buttons that share the same keyboard shortcut {0}: {1} and {2}.", args.Value.Shortcut, existingview.ExternalInfo, args.Value.ExternalInfo));
          }

          myMapKeysToItems.Add(args.Value.Shortcut, args.Value);
        });
      myItemViews.AddRemove.Advise_Remove(lifetime, args =>
        {
          if (myMapKeysToItems.ContainsKey(args.Value.Shortcut))
            myMapKeysToItems.Remove(args.Value.Shortcut);
        });

      SelectedIndex.BeforeChange.Advise(lifetime, args =>
                                                  {
                                                    if (args.New < -1 || args.New >= this.ItemViews.Count)
                                                      throw new PropertyValidationException(SelectedIndex, args.New, "The selected index must be either a valid index or -1.");
                                                  });

      // Keeps the selection in range after a removal. With 3 items and index 2, removing one gives
      // min(2, 1) = 1; emptying the list gives -1.
      myItemViews.AddRemove.Advise_Remove(lifetime, delegate { SelectedIndex.Value = Math.Min(SelectedIndex.Value, ItemViews.Count - 1); });

      // Logs every selection change, but only when tracing is turned on.
      if (JetPopupMenu.OptionTrace)
        SelectedIndex.Change.Advise(lifetime, args => Logger.LogMessage("Set selected index to {0}.", args.New));

      // The index is turned into the view itself, or null for -1.
      SelectedIndex.FlowInto(lifetime, SelectedItem, value => value == -1 ? null : myItemViews[value]);
    }

    #region Implementation of ITooltipProvider

    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      // The first item whose bounds contain the point supplies the tooltip.
      foreach (JetPopupMenuToolbarItemView view in myItemViews)
      {
        if (view.Bounds.Contains(point))
          return view.GetTooltip(lifetime, point);
      }

      return null;
    }

    #endregion

    #region Implementation of IConstrainableControl

    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      Size res = Size.Empty;

      // Widths add up and the height is the tallest item, so items of 24x22 and 30x20 give 54x22
      // before clamping.
      foreach (JetPopupMenuToolbarItemView itemView in myItemViews)
      {
        Size itemSize = itemView.GetDesiredSize(gc, limit);
        res.Width += itemSize.Width;
        res.Height = res.Height >= itemSize.Height ? res.Height : itemSize.Height;
      }

      return res.Constrain(limit);
    }

    public bool AutoActivate { get; set; }

    public void Paint(Graphics g)
    {
      foreach (JetPopupMenuToolbarItemView tiview in myItemViews)
      {
        tiview.Paint(g);
      }
    }

    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      myBounds = bounds;

      // With no items only the strip bounds are stored.
      if (myItemViews.Count == 0)
        return;

      Rectangle rabsolute = bounds;

      // Each item is sized against the space still left and docked to the left of rabsolute, which
      // is passed by ref so the next item goes where Dock left off.
      foreach (JetPopupMenuToolbarItemView view in myItemViews)
      {
        Size itemSize = view.GetDesiredSize(gc, rabsolute.Size);

        itemSize = itemSize.Constrain(rabsolute.Size);
        Rectangle rposition = Rects.Dock(ref rabsolute, DockStyle.Left, itemSize);

        view.SetBounds(gc, rposition);
      }
    }

    public void SetLayout(LayoutResult layout) { }

    public Rectangle Bounds
    {
      [DebuggerStepThrough]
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
