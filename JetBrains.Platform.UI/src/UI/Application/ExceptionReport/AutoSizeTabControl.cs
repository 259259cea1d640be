/*
 * Sizes an auto-sized tab control to fit its pages: it measures the space the control adds around
 * the first page, asks every page for its preferred size within what is left of the proposed size,
 * and adds that space back to the chosen page size.
 */
namespace JetBrains.UI.Application.ExceptionReport
{
  using System.Drawing;
  using System.Windows.Forms;

  public class AutoSizeTabControl : TabControl
  {
    public override Size GetPreferredSize(Size proposedSize)
    {
      if (!AutoSize || TabPages.Count == 0)
        return base.GetPreferredSize(proposedSize);

      // calculate space occupied by tab control's buttons and margin
      Rectangle tabPageBounds = this.TabPages[0].Bounds;
      // The surrounding space is the control's bounds minus the first page's bounds, and it is
      // applied to every page. For example, a 300x200 control holding a 296x176 page gives 4
      // horizontal and 24 vertical.
      int hSpacing = this.Bounds.Width - tabPageBounds.Width;
      int vSpacing = this.Bounds.Height - tabPageBounds.Height;

      Size bestTabPageSize = Size.Empty;
      Size pagePrefSize = proposedSize - new Size(hSpacing, vSpacing);

      for (int i = 0; i < TabPages.Count; i++)
      {
        TabPage page = this.TabPages[i];
        Size requestedPageSize = page.GetPreferredSize(pagePrefSize);
        // A page replaces the current choice whole when it is larger in either dimension.
        if (requestedPageSize.Width > bestTabPageSize.Width || requestedPageSize.Height > bestTabPageSize.Height)
          bestTabPageSize = requestedPageSize;
      }
      return new Size(bestTabPageSize.Width + hSpacing, bestTabPageSize.Height + vSpacing);
    }
  }
}
