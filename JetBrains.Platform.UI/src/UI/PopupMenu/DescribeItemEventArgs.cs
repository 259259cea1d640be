/*
 * Item event arguments that also carry the menu item descriptor; the constructor rejects a null
 * descriptor with ArgumentNullException, so Descriptor is never null.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.UI.PopupMenu
{
  public class DescribeItemEventArgs : ItemEventArgs
  {
    [NotNull]
    protected readonly IMenuItemDescriptor myDescriptor;

    public DescribeItemEventArgs([NotNull] JetPopupMenu menu, object key, [NotNull] IMenuItemDescriptor descriptor) : base(menu, key)
    {
      if (descriptor == null)
        throw new ArgumentNullException("descriptor");

      myDescriptor = descriptor;
    }

    [NotNull]
    public IMenuItemDescriptor Descriptor
    {
      get { return myDescriptor; }
    }
  }
}
