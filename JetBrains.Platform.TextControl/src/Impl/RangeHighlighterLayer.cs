/*
 * Keeps the set of highlighters over one text range and caches the merge of their attributes. Add
 * folds a new highlighter into the cache while it is valid. Remove marks the cache invalid, since
 * a merge cannot be taken back. While the cache is invalid, GetMergedAttributes rebuilds it from
 * UNDEFINED over every highlighter. Line attributes and tooltips are computed from the set on each
 * call, in its enumeration order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.TextControl.Markup;

namespace JetBrains.TextControl.Impl
{
  internal class RangeHighlighterLayer : IEnumerable<IHighlighter>
  {
    private readonly JetHashSet<IHighlighter> myHighlighters = new JetHashSet<IHighlighter>();
    private HighlighterAttributes myMergedAttributes = HighlighterAttributes.UNDEFINED;
    private bool myMergedAttributesValid = true;


    #region Ctor region

    internal RangeHighlighterLayer()
    {
    }

    /// <summary>
    /// Copies the highlighters and the cache state, so the copy starts with the same merged value
    /// without rebuilding it.
    /// </summary>
    internal RangeHighlighterLayer(RangeHighlighterLayer other)
    {
      myHighlighters.UnionWith(other.myHighlighters);
      myMergedAttributesValid = other.myMergedAttributesValid;
      myMergedAttributes = other.myMergedAttributes;
    }

    #endregion

    #region IEnumerator Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<IHighlighter> GetEnumerator()
    {
      return myHighlighters.GetEnumerator();
    }

    #endregion

    internal bool IsEmpty
    {
      get { return myHighlighters.Count == 0; }
    }


    internal bool Same(RangeHighlighterLayer other)
    {
      // Mutual superset tests give set equality, whatever the order.
      return myHighlighters.IsSupersetOf(other.myHighlighters) && other.myHighlighters.IsSupersetOf(myHighlighters);
    }


    internal void Add(IHighlighter highlighter)
    {
      myHighlighters.Add(highlighter);
      // Skipped while the cache is invalid, because GetMergedAttributes rebuilds from all
      // highlighters then.
      if (myMergedAttributesValid)
        myMergedAttributes = myMergedAttributes.Merge(highlighter.Attributes);
    }

    internal void Remove(IHighlighter highlighter)
    {
      myHighlighters.Remove(highlighter);
      myMergedAttributesValid = false;
    }

    internal bool Contains(IHighlighter highlighter)
    {
      return myHighlighters.Contains(highlighter);
    }

    internal HighlighterAttributes GetMergedAttributes()
    {
      if (!myMergedAttributesValid)
      {
        myMergedAttributes = HighlighterAttributes.UNDEFINED;
        foreach (IHighlighter sorted in myHighlighters)
        {
          myMergedAttributes = myMergedAttributes.Merge(sorted.Attributes);
        }
      }

      return myMergedAttributes;
    }

    internal HighlighterAttributes GetLineAttributes()
    {
      // Only highlighters keyed LINE_HIGHLIGHTER_INDUCED count; an empty layer or one with no such
      // highlighter yields UNDEFINED.
      HighlighterAttributes result = HighlighterAttributes.UNDEFINED;
      foreach (IHighlighter sorted in myHighlighters)
        if (sorted.Key == HighlighterSet.LINE_HIGHLIGHTER_INDUCED)
          result = result.Merge(sorted.Attributes);
      return result;
    }

    public void AddAllTo(JetHashSet<IHighlighter> highlighters)
    {
      highlighters.UnionWith(myHighlighters);
    }

    public string GetToolTip()
    {
      // The first non-null tooltip in enumeration order wins; null when none has one.
      foreach (IHighlighter sorted in myHighlighters)
      {
        string toolTip = sorted.ToolTip;
        if (toolTip != null)
          return toolTip;
      }

      return null;
    }

    public void Process(TextControlMarkup.HighlighterProcessor processor)
    {
      foreach (IHighlighter sorted in myHighlighters)
        processor(sorted);
    }
  }
}
