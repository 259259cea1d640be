/*
 * A generic list box whose items are measured and painted by a pluggable item painter. It tracks
 * the hovered row and its own record of the selected index so that only affected rows are
 * repainted. Mouse moves update HoveredItem, and selection changes go through
 * CheckSelectedIndexPreview; both invalidate the old and new row rectangles. OnDrawItem then
 * derives each row's draw mode from those values. The window procedure keeps clicks from
 * activating the window, suppresses background erasing and raises Scrolled after scroll messages.
 * Exceptions from painting, measuring and message handling are logged rather than thrown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Components.CustomListBox;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.UI.Controls
{
  public class CustomListBoxControl<T> : ListBox where T : class
  {
    private IItemPainter<T> myItemPainter;
    /// <summary>
    /// Index last painted as selected; comparing incoming indices with it lets a change invalidate
    /// the row that must lose its highlight.
    /// </summary>
    private int myPreviousSelectedIndex;
    /// <summary>
    /// Starts with an empty handler so it can be raised without a null check.
    /// </summary>
    public event EventHandler Scrolled = delegate { };

    public CustomListBoxControl()
    {
      // -1 means no row is under the mouse.
      HoveredItem = -1;

      // Buffered painting is turned on only outside Terminal Services sessions.
      SetStyle(ControlStyles.AllPaintingInWmPaint, !SystemInformation.TerminalServerSession);
      SetStyle(ControlStyles.DoubleBuffer, !SystemInformation.TerminalServerSession);
      SetStyle(ControlStyles.OptimizedDoubleBuffer, !SystemInformation.TerminalServerSession);

      SetStyle(ControlStyles.Selectable, false); // otherwise we get it though "tab" traversal
      SetStyle(ControlStyles.UserMouse, true); // disable mouse hijacking by the control(raise click/doubeclick/e.t.c. events)

      myPreviousSelectedIndex = base.SelectedIndex;
      myPreviousMouseLocation = null;
    }

    protected override CreateParams CreateParams
    {
      get
      {
        var cp = base.CreateParams;
        cp.Style |= 0x202110;

        return cp;
      }
    }

    public int HoveredItem { get; private set; }

    public override int SelectedIndex
    {
      get { return base.SelectedIndex; }
      set
      {
        // Invalidates both the previously tracked row and the current base selection before the
        // base setter changes it, so the old highlight is cleared.
        CheckSelectedIndexPreview(value);
        if (SelectedIndex != -1)
        {
          Rectangle bounds = GetItemRectangle(SelectedIndex);
          Invalidate(bounds);
        }

        base.SelectedIndex = value;
      }
    }

    /// <summary>
    /// Write-only; while unset, drawing and measuring fall back to the base list box.
    /// </summary>
    public IItemPainter<T> ItemPainter
    {
      set { myItemPainter = value; }
    }

    private bool myDrawSelectionAsFocus;
    public bool DrawSelectionAsFocus
    {
      get { return myDrawSelectionAsFocus; }
      set
      {
        // Repaints the selected row, because both its draw mode and its hover flag depend on this
        // setting.
        myDrawSelectionAsFocus = value;
        if (SelectedIndex >= 0)
        {
          var rect = GetItemRectangle(SelectedIndex);
          Invalidate(rect);
        }
      }
    }


    /// <remarks> This method overrides the original OnDrawItem method </remarks>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
      try
      {
        if (myItemPainter != null && e.Index >= 0 && e.Index < Items.Count)
        {
          // Selection comes from the tracked index rather than the base state. With
          // DrawSelectionAsFocus the selected row is Highlighted and gets no hover flag; otherwise
          // it is Selected and may also show hover.
          bool mouseOverSelectedItem = e.Index == myPreviousSelectedIndex && SelectionMode != SelectionMode.None;
          bool mouseOver = e.Index == HoveredItem && (myPreviousSelectedIndex != HoveredItem || !DrawSelectionAsFocus);
          JetBrains.UI.Components.CustomListBox.DrawMode drawMode = mouseOverSelectedItem
                                ? (DrawSelectionAsFocus ? JetBrains.UI.Components.CustomListBox.DrawMode.Highlighted : JetBrains.UI.Components.CustomListBox.DrawMode.Selected)
                                : JetBrains.UI.Components.CustomListBox.DrawMode.Normal;

          myItemPainter.Draw((T) Items[e.Index], e.Graphics, e.Bounds, drawMode, mouseOver);
        }
        else
          base.OnDrawItem(e);
      }
      catch (Exception ex)
      {
        // A failing painter is logged instead of rethrown.
        ex.LogExceptionSilently();
      }
    }

    /// <remarks> This method overrides the original OnMeasureItem method </remarks>
    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
      try
      {
        if (myItemPainter != null)
        {
          using (IGraphicsContainer g = GraphicsContainer.FromGraphicsOrControl(e.Graphics, null))
          {
            var size = myItemPainter.GetSize((T) Items[e.Index], g);
            e.ItemWidth = size.Width;
            e.ItemHeight = size.Height;
          }
        }
        else
          base.OnMeasureItem(e);
      }
      catch (Exception ex)
      {
        ex.LogExceptionSilently();
      }
    }

    /// <remarks> This method overrides the original OnSelectedIndexChanged method </remarks>
    protected override void OnSelectedIndexChanged(EventArgs e)
    {
      CheckSelectedIndexPreview(SelectedIndex);
      base.OnSelectedIndexChanged(e);
    }

    /// <remarks> This method overrides the original OnMouseMove method </remarks>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      int indexUnderCursor = IndexFromPoint(e.Location);
      // Only a change of hovered row triggers repainting of the row left and the row entered; -1
      // on either side is skipped.
      if (HoveredItem != indexUnderCursor)
      {
        int prevHoveredItem = HoveredItem;

        HoveredItem = indexUnderCursor;

        if (prevHoveredItem >= 0)
          Invalidate(GetItemRectangle(prevHoveredItem));

        if (indexUnderCursor >= 0)
          Invalidate(GetItemRectangle(indexUnderCursor));
      }

      base.OnMouseMove(e);
    }

    /// <remarks> This method overrides the original OnMouseLeave method </remarks>
    protected override void OnMouseLeave(EventArgs e)
    {
      // Clears the hover highlight when the pointer leaves.
      if (HoveredItem >= 0)
        Invalidate(GetItemRectangle(HoveredItem));

      HoveredItem = -1;

      base.OnMouseLeave(e);
    }

    /// <remarks> This method overrides the original WndProc method </remarks>
    protected override void WndProc(ref Message m)
    {
      try
      {
        switch ((WindowsMessages) m.Msg)
        {
          case WindowsMessages.WM_ERASEBKGND:
            {
            // Some Windows messages are not sent from ListBox on Terminal Services,
            // m_result must be 1 to avoid flickering problem (spe#7989)
            m.Result = (IntPtr)1;
            break;
          }
          case WindowsMessages.WM_MOUSEACTIVATE:
            {
            // Do not activate the window on mouse click (MA_NOACTIVATE)
            m.Result = (IntPtr)3;
            break;
          }
          default:
            // Other messages go to the base first. Afterwards, scroll messages raise Scrolled, and
            // handler exceptions are logged so they do not escape the window procedure.
            base.WndProc(ref m);

            switch ((WindowsMessages) m.Msg)
            {
              case WindowsMessages.WM_VSCROLL:
              case WindowsMessages.WM_HSCROLL:
                {
                  try
                  {
                    Scrolled(this, EventArgs.Empty);
                  }
                  catch (Exception ex)
                  {
                    Logger.LogException(ex);
                  }
                  break;
                }
            }
            break;
        }
      }
      catch (Exception ex)
      {
        ex.LogExceptionSilently();
      }
    }

    private void CheckSelectedIndexPreview(int index)
    {
      // The same index means nothing to repaint. An old index beyond the current item count is not
      // invalidated, since the list now has fewer rows.
      if (index == myPreviousSelectedIndex)
        return;

      if (myPreviousSelectedIndex != -1 && myPreviousSelectedIndex < Items.Count)
      {
        Rectangle bounds = GetItemRectangle(myPreviousSelectedIndex);
        Invalidate(bounds);
      }

      myPreviousSelectedIndex = index;
    }


    #region Nasty workarounds

    private Point? myPreviousMouseLocation;

    #endregion
  }
}
