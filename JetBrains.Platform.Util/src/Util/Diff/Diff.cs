using System;
using System.Collections.Generic;

namespace JetBrains.Util.Diff
{
  public static class Diff
  {
    /// <summary>
    /// The difference between an old and a new sequence of items, given by their lengths and an equality of an old item
    /// (by index) to a new one: fragments in order that cover both sequences, keeping a longest common subsequence
    /// unchanged. E.g. [A,B,C] to [A,X,C] gives NoChange [0,1) [0,1), Changed [1,2) [1,2), NoChange [2,3) [2,3).
    /// </summary>
    public static IList<DiffFragment> Calc(int oldLength, int newLength, Func<int, int, bool> equals)
    {
      var fragments = new List<DiffFragment>();

      // the common head and tail need no table
      int head = 0;
      while (head < oldLength && head < newLength && equals(head, head))
        head++;
      int tail = 0;
      while (tail < oldLength - head && tail < newLength - head && equals(oldLength - 1 - tail, newLength - 1 - tail))
        tail++;

      int n = oldLength - head - tail;
      int m = newLength - head - tail;
      // lcs[i, j]: length of the longest common subsequence of the old items from head + i and the new ones from head + j
      var lcs = new int[n + 1, m + 1];
      for (int i = n - 1; i >= 0; i--)
        for (int j = m - 1; j >= 0; j--)
          lcs[i, j] = equals(head + i, head + j) ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

      if (head > 0)
        Add(fragments, DiffFragmentType.NoChange, 0, 0, head, head);
      int oldIndex = 0, newIndex = 0;
      int changeOld = 0, changeNew = 0;
      while (oldIndex < n || newIndex < m)
      {
        if (oldIndex < n && newIndex < m && equals(head + oldIndex, head + newIndex) && lcs[oldIndex, newIndex] == lcs[oldIndex + 1, newIndex + 1] + 1)
        {
          AddChange(fragments, head + changeOld, head + changeNew, head + oldIndex, head + newIndex);
          int startOld = oldIndex, startNew = newIndex;
          while (oldIndex < n && newIndex < m && equals(head + oldIndex, head + newIndex) && lcs[oldIndex, newIndex] == lcs[oldIndex + 1, newIndex + 1] + 1)
          {
            oldIndex++;
            newIndex++;
          }
          Add(fragments, DiffFragmentType.NoChange, head + startOld, head + startNew, head + oldIndex, head + newIndex);
          changeOld = oldIndex;
          changeNew = newIndex;
        }
        else if (newIndex >= m || (oldIndex < n && lcs[oldIndex + 1, newIndex] >= lcs[oldIndex, newIndex + 1]))
          oldIndex++;
        else
          newIndex++;
      }
      AddChange(fragments, head + changeOld, head + changeNew, head + n, head + m);
      if (tail > 0)
        Add(fragments, DiffFragmentType.NoChange, oldLength - tail, newLength - tail, oldLength, newLength);
      return fragments;
    }

    private static void AddChange(List<DiffFragment> fragments, int startOld, int startNew, int endOld, int endNew)
    {
      if (startOld == endOld && startNew == endNew)
        return;
      var type = startOld == endOld ? DiffFragmentType.Added : startNew == endNew ? DiffFragmentType.Removed : DiffFragmentType.Changed;
      Add(fragments, type, startOld, startNew, endOld, endNew);
    }

    private static void Add(List<DiffFragment> fragments, DiffFragmentType type, int startOld, int startNew, int endOld, int endNew)
    {
      // neighbouring unchanged runs (e.g. the head and the first run of the table) make one fragment
      if (type == DiffFragmentType.NoChange && fragments.Count > 0)
      {
        var last = fragments[fragments.Count - 1];
        if (last.Type == DiffFragmentType.NoChange && last.RangeOld.EndOffset == startOld && last.RangeNew.EndOffset == startNew)
        {
          fragments[fragments.Count - 1] = new DiffFragment(DiffFragmentType.NoChange, new TextRange(last.RangeOld.StartOffset, endOld), new TextRange(last.RangeNew.StartOffset, endNew));
          return;
        }
      }
      fragments.Add(new DiffFragment(type, new TextRange(startOld, endOld), new TextRange(startNew, endNew)));
    }
  }
}
