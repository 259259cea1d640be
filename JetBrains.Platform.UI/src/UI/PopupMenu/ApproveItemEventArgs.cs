/*
 * Item event arguments with a settable Approved flag, false until a handler sets it.
 */
namespace JetBrains.UI.PopupMenu
{
  public class ApproveItemEventArgs : ItemEventArgs
  {
    protected bool myApproved;

    public ApproveItemEventArgs(JetPopupMenu menu, object key) : base(menu, key)
    {
    }

    public bool Approved
    {
      get { return myApproved; }
      set { myApproved = value; }
    }
  }
}
