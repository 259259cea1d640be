/*
 * The view of one popup menu item, which is laid out, positioned, hit-tested and painted.
 * LayoutBottomUp returns an array of cell sizes. LayoutTopDown takes such an array and returns a
 * single Size.
 */
using JetBrains.UI.PopupMenu.Impl;

namespace JetBrains.UI.PopupMenu.Impl
{
  using System.Drawing;

  public interface IJetPopupMenuItemView
  {
    JetPopupMenuItem Item { get; }
    Point Location { get; set; }
    Size GetSize(JetPopupMenuItemViewPresentationFlags flags);
    JetPopupMenuItemViewHitTestResult HitTest(Point pt);
    Size[] LayoutBottomUp(IGraphicsContainer gc);
    Size LayoutTopDown(Size[] cells, IGraphicsContainer gc);
    void Paint(Graphics g, JetPopupMenuView.ColorSet colors, JetPopupMenuItemViewPresentationFlags flags);
  }
}
