/*
 * Reports that a range at offset changed length from oldLen to newLen; for example, offset 5 with
 * oldLen 2 and newLen 4 grows the range by two.
 */
using JetBrains.UI.Avalon.TreeListView.Contracts;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData
{
  public delegate void RangeReplaceDelegate(ITreeNodeStateProvider sender, int offset, int oldLen, int newLen);
}
