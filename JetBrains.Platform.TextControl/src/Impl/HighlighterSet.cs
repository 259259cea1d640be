/*
 * Holds the highlighters covering one range of text, grouped by layer into RangeHighlighterLayer
 * buckets kept in descending layer order. Add and Remove route each highlighter by its Layer and
 * clear two cache flags. The attribute getters rebuild merged attributes lazily: layers at 2000 or
 * above form the above-syntax part, the rest the below-syntax part, and the full merge is joined
 * with the markup's default attributes. The nested Factory creates empty sets, makes
 * layer-by-layer copies and compares sets while ignoring empty layers.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.TextControl.Impl
{
    internal class HighlighterSet : IRangeableSet<IHighlighter>
    {
        internal static readonly Key LINE_HIGHLIGHTER_INDUCED = new Key("LINE_HIGHLIGHTER_INDUCED");

        private readonly TextControlMarkup myMarkup;
        /// <summary>
        /// Ordered by MyLayerComparer, so every loop here visits the highest layer first; the
        /// merges and GetToolTip depend on that order.
        /// </summary>
        private readonly SortedList<int /* layer */, RangeHighlighterLayer> myLayers;

        private HighlighterAttributes myAttributesAboveSyntax;
        private HighlighterAttributes myAttributesBelowSyntax;
        private TextAttributes myEffectiveAttributes;
        /// <summary>
        /// Covers the above/below/effective attributes; Add and Remove clear it together with the
        /// line-attribute flag.
        /// </summary>
        private bool myCalculatedAttributesValid = false;
        private bool myLineHighlighterAttributesValid = false;
        private HighlighterAttributes myLineHighlighterAttributes;

        private HighlighterSet(TextControlMarkup markup)
        {
            // Initial capacity of 6 layers; the list grows past it as needed.
            myLayers = new SortedList<int, RangeHighlighterLayer>(6, MyLayerComparer.INSTANCE);
            myMarkup = markup;
        }

        /// <summary>
        /// Each layer is rebuilt through RangeHighlighterLayer's constructor instead of being
        /// shared by reference; the cache flags start false, so the copy recomputes its attributes
        /// on first use.
        /// </summary>
        private HighlighterSet(HighlighterSet other)
        {
            SortedList<int, RangeHighlighterLayer> otherLayers = other.myLayers;
            myLayers = new SortedList<int, RangeHighlighterLayer>(otherLayers.Count, MyLayerComparer.INSTANCE);
            foreach (KeyValuePair<int, RangeHighlighterLayer> layerEntry in otherLayers)
            {
                myLayers[layerEntry.Key] = new RangeHighlighterLayer(layerEntry.Value);
            }

            myMarkup = other.myMarkup;
        }

        public void Process(TextControlMarkup.HighlighterProcessor processor)
        {
            foreach (KeyValuePair<int, RangeHighlighterLayer> entry in myLayers)
            {
                entry.Value.Process(processor);
            }
        }

        #region IEnumerable<IHighlighter> Members

        public IEnumerator<IHighlighter> GetEnumerator()
        {
            // Flattens all layers highest first and, unlike AddAllValidTo, yields invalid
            // highlighters too.
            return myLayers.SelectMany(layer => layer.Value).GetEnumerator();
        }

        #endregion

        public void AddAllValidTo(ICollection<IHighlighter> target)
        {
            foreach (var layerEntry in myLayers)
            {
                foreach (IHighlighter highlighter in layerEntry.Value)
                {
                    if (highlighter.IsValid) target.Add(highlighter);
                }
            }
        }

        #region IRangeableSet<IHighlighter> Members

        public void Add(IHighlighter rangeable)
        {
            IHighlighter highlighter = rangeable;
            GetLayer(highlighter.Layer).Add(highlighter);
            myCalculatedAttributesValid = false;
            myLineHighlighterAttributesValid = false;
        }

        /// <summary>
        /// Creates a layer on first request, so Remove and Contains also add an empty layer for a
        /// Layer value not seen before.
        /// </summary>
        private RangeHighlighterLayer GetLayer(int layer)
        {
            RangeHighlighterLayer rangeHighlighterLayer;
            if (!myLayers.TryGetValue(layer, out rangeHighlighterLayer))
            {
                myLayers[layer] = rangeHighlighterLayer = new RangeHighlighterLayer();
            }
            return rangeHighlighterLayer;
        }

        public void Remove(IHighlighter rangeable)
        {
            IHighlighter highlighter = rangeable;
            GetLayer(highlighter.Layer).Remove(highlighter);
            myCalculatedAttributesValid = false;
            myLineHighlighterAttributesValid = false;
        }

        public bool Contains(IHighlighter rangeable)
        {
            return GetLayer(rangeable.Layer).Contains(rangeable);
        }

        /// <summary>
        /// Counts layers, not highlighters: a layer created by Contains or emptied by Remove keeps
        /// this false.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return myLayers.Count == 0;
            }
        }

        #endregion


        /// <summary>
        /// Merges every layer highest first, with no caching and no join with the markup defaults,
        /// unlike GetEffectiveAttributes.
        /// </summary>
        internal HighlighterAttributes GetAttributes()
        {
            HighlighterAttributes aboveSyntax = HighlighterAttributes.UNDEFINED;
            foreach (KeyValuePair<int, RangeHighlighterLayer> entry in myLayers)
            {
                aboveSyntax = aboveSyntax.Merge(entry.Value.GetMergedAttributes());
            }
            return aboveSyntax;
        }

        internal TextAttributes GetEffectiveAttributes()
        {
            CalculateAttributes();
            return myEffectiveAttributes;
        }

        
        internal HighlighterAttributes GetAttributesAboveSyntax()
        {
            CalculateAttributes();
            return myAttributesAboveSyntax;
        }

        
        internal HighlighterAttributes GetAttributesBelowSyntax()
        {
            CalculateAttributes();
            return myAttributesBelowSyntax;
        }

        /// <summary>
        /// Cached under its own flag, so reading line attributes does not trigger the full
        /// attribute calculation.
        /// </summary>
        internal HighlighterAttributes GetLineHighlighterAttributes()
        {
            if (!myLineHighlighterAttributesValid)
            {
                HighlighterAttributes res = HighlighterAttributes.UNDEFINED;
                foreach (KeyValuePair<int, RangeHighlighterLayer> entry in myLayers)
                {
                    res = res.Merge(entry.Value.GetLineAttributes());
                }
                myLineHighlighterAttributes = res;
                myLineHighlighterAttributesValid = true;
            }

            return myLineHighlighterAttributes;
        }

        /// <summary>
        /// Example: with layers 3000, 2000 and 1000, the first two merge into the above-syntax
        /// attributes, 1000 into the below-syntax ones, and all three into the effective
        /// attributes.
        /// </summary>
        private void CalculateAttributes()
        {
            if (!myCalculatedAttributesValid)
            {
                myAttributesAboveSyntax = HighlighterAttributes.UNDEFINED;
                myAttributesBelowSyntax = HighlighterAttributes.UNDEFINED;
                HighlighterAttributes all = HighlighterAttributes.UNDEFINED;
                foreach (KeyValuePair<int, RangeHighlighterLayer> entry in myLayers)
                {
                    HighlighterAttributes mergedAttributes = entry.Value.GetMergedAttributes();
                    if (entry.Key >= 2000)
                    {
                        myAttributesAboveSyntax = myAttributesAboveSyntax.Merge(mergedAttributes);
                    }
                    else
                    {
                        myAttributesBelowSyntax = myAttributesBelowSyntax.Merge(mergedAttributes);
                    }
                    all = all.Merge(mergedAttributes);
                }

                // Attributes left undefined by every layer are filled from the markup's default
                // attributes.
                myEffectiveAttributes = all.Join(myMarkup.DefaultAttributes);

                myCalculatedAttributesValid = true;
            }
        }

        /// <summary>
        /// Returns the tooltip of the highest layer that has one, or null if none does.
        /// </summary>
        public string GetToolTip()
        {
            foreach (KeyValuePair<int, RangeHighlighterLayer> entry in myLayers)
            {
                string toolTip = entry.Value.GetToolTip();
                if (toolTip != null)
                {
                    return toolTip;
                }
            }
            return null;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Nested type: Factory

        internal class Factory : IRangableSetFactory<IHighlighter, HighlighterSet>
        {
            private readonly TextControlMarkup myOwner;

            public Factory(TextControlMarkup owner)
            {
                myOwner = owner;
            }

            #region IRangableSetFactory<IHighlighter,HighlighterSet> Members

            public HighlighterSet CreateEmpty()
            {
                return new HighlighterSet(myOwner);
            }

            public HighlighterSet CreateCopy(HighlighterSet set)
            {
                return new HighlighterSet(set);
            }

            /// <summary>
            /// Walks both sets in step over their non-empty layers only. Example: s1 has 3000
            /// (empty) and 1000, s2 has just 1000; the empty 3000 is skipped and both 1000 layers
            /// are compared with Same. The result is true only when both sets run out at the same
            /// time.
            /// </summary>
            public bool Compare(HighlighterSet s1, HighlighterSet s2)
            {
                var enum1 = s1.myLayers.GetEnumerator();
                var enum2 = s2.myLayers.GetEnumerator();
                bool hasMore1, hasMore2;
                do
                {
                    hasMore1 = SkipUntilNonEmpty(enum1);
                    hasMore2 = SkipUntilNonEmpty(enum2);
                    if (!hasMore1 || !hasMore2)
                    {
                        return hasMore1 == hasMore2;
                    }

                    int int1 = enum1.Current.Key, int2 = enum2.Current.Key;
                    if (int1 != int2)
                    {
                        return false;
                    }
                    RangeHighlighterLayer layer1 = enum1.Current.Value,
                                          layer2 = enum2.Current.Value;
                    if (!layer1.Same(layer2))
                    {
                        return false;
                    }
                } while (true);
            }

            /// <summary>
            /// Advances to the next non-empty layer and returns false once the layers are
            /// exhausted, leaving the enumerator at the end.
            /// </summary>
            private static bool SkipUntilNonEmpty(IEnumerator<KeyValuePair<int, RangeHighlighterLayer>> enumerator)
            {
                while (enumerator.MoveNext())
                {
                    if (!enumerator.Current.Value.IsEmpty)
                    {
                        return true;
                    }
                }
                return false;
            }

            #endregion
        }

        #endregion

        #region Nested type: MyLayerComparer

        private class MyLayerComparer : IComparer<int>
        {
            internal static readonly MyLayerComparer INSTANCE = new MyLayerComparer();

            #region IComparer<int> Members

            /// <summary>
            /// Reverses the usual order: Compare(3000, 1000) returns -1, so higher layers sort
            /// first.
            /// </summary>
            public int Compare(int x, int y)
            {
                if (x > y)
                {
                    return -1;
                }
                return x == y ? 0 : 1;
            }

            #endregion
        }

        #endregion
    }
}
