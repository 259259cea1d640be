/*
 * Keeps the tree's selection as ranges of traverse indices in a RangeSetTracker, with the provider
 * converting nodes to indices. SetSelection applies add, remove, toggle or set to the span between
 * two nodes inside a change cookie built on BeginChange and EndChange. The provider's
 * visible-range events open that cookie, shift the stored ranges for each replaced span and then
 * close it, so the selection follows rows as they appear or vanish.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData
{
  public class TraverseIndexSelectionManager : ISelectionManager
  {
    private readonly DataVirtualizingNodeStateProvider myProvider;
    private readonly RangeSetTracker mySelectedRanges;
    /// <summary>
    /// Incremented by BeginChange; SelectedNodes compares it to detect a change during enumeration.
    /// </summary>
    private int myTransanctionTimeStamp;
    private CookieHelper myCookieHelper;

    public TraverseIndexSelectionManager(DataVirtualizingNodeStateProvider provider)
    {
      myCookieHelper = new CookieHelper(BeginChange, EndChange);
      myProvider = provider;
      myProvider.VisibleRangeChanging += OnProviderVisibleRangeChanging;
      myProvider.VisibleRangeReplaced += OnProviderVisibleRangeReplaced;
      myProvider.VisibleRangeChanged += OnProviderVisibleRangeChanged;
      
      mySelectedRanges = new RangeSetTracker();
    }

    public void SetSelection(INodeState start, INodeState finish, SelectionOperation operation)
    {
      var startIndex = myProvider.TraverseIndex(ProviderUtils.GetIndexPath(start));
      var endIndex = myProvider.TraverseIndex(ProviderUtils.GetIndexPath(finish));

      var range = new TextRange(startIndex, endIndex);
      // Normalizing makes the order of start and finish irrelevant, and ExtendRight takes in the
      // last row: start 3 and finish 1 give [1,4), rows 1 to 3.
      range = range.Normalized();
      range = range.ExtendRight(1);

      // Indexed by the operation's numeric value, so this order must match SelectionOperation.
      var operations = new [] {SelectionAdd, SelectionRemove, SelectionToggle, (System.Action<TextRange>)SelectionSet};
      if (operations.Length < (int)operation)
        throw new System.ArgumentOutOfRangeException("operation");

      using (myCookieHelper.Cookie)
        operations[(int) operation](range);
    }

    public void Clear()
    {
      using (myCookieHelper.Cookie)
        mySelectedRanges.Clear();
    }

    private void OnProviderVisibleRangeChanging(ITreeNodeStateProvider treeNodeStateProvider)
    {
      myCookieHelper.Open();
    }

    private void OnProviderVisibleRangeReplaced(ITreeNodeStateProvider sender, int offset, int oldLen, int newLen)
    {
      // Shifts the stored ranges so they stay on the same rows after oldLen rows at offset become
      // newLen.
      mySelectedRanges.UpdateRange(offset, oldLen, newLen);
    }

    private void OnProviderVisibleRangeChanged(ITreeNodeStateProvider treeNodeStateProvider)
    {
      myCookieHelper.Close();
    }

    private void SelectionSet(TextRange obj)
    {
      mySelectedRanges.Clear();
      SelectionAdd(obj);
    }

    private void SelectionAdd(TextRange range)
    {
      mySelectedRanges.SetOn(range);
    }

    private void SelectionRemove(TextRange range)
    {
      mySelectedRanges.SetOff(range);
    }

    private void SelectionToggle(TextRange range)
    {
      mySelectedRanges.Invert(range);
    }
    
    private void BeginChange()
    {
      myTransanctionTimeStamp ++;
      OnSelectionChangeBegin();
    }

    private void EndChange()
    {
      OnSelectionChangeEnd();
    }

    public bool IsSelected(INodeState node)
    {
      var index = myProvider.TraverseIndex(node);
      return mySelectedRanges.Contains(index);
    }

    /// <summary>
    /// Fetches each selected row one at a time from the provider, and throws if a change began
    /// after enumeration started.
    /// </summary>
    public IEnumerable<INodeState> SelectedNodes
    {
      get
      {
        var timeStamp = myTransanctionTimeStamp;
        foreach (var range in mySelectedRanges.Ranges)
        {
          for (var i = 0; i < range.Length; ++ i)
          {
            yield return myProvider.FetchRange(range.StartOffset + i, 1).First();
            if (timeStamp != myTransanctionTimeStamp)
              throw new System.InvalidOperationException("Collection was modified; Enumeration may not execute");
          }
        }
      }
    }

    public event SelectionChangedDelegate SelectionChangeBegin;

    public void OnSelectionChangeBegin()
    {
      var handler = SelectionChangeBegin;
      if (handler != null)
        handler(this);
    }

    public event SelectionChangedDelegate SelectionChangeEnd;

    public void OnSelectionChangeEnd()
    {
      var handler = SelectionChangeEnd;
      if (handler != null)
        handler(this);
    }
  }
}
