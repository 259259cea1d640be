/*
 * Presents the visible nodes of a tree state provider as a read-only indexed list that raises
 * change notifications. Index lookups go to the provider, either one node at a time or through a
 * cache of 100-node blocks keyed by each block's first index. Each new block gets an increasing
 * timestamp. Once the block count exceeds the threshold, the block created earliest is evicted.
 * When the provider reports its items invalidated, the cache is dropped and listeners are told to
 * re-read everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Contracts;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
    [DebuggerDisplay("{Count}")]
    // Adapter that converts the tree to a list (so it can be displayed by some widgets)
    public class TreeToListAdapter: ReadOnlyListAdapterBase<INodeState>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Keys are block start indices, always multiples of CacheListCount.
        /// </summary>
        private readonly Dictionary<int, CacheItem> myCache = new Dictionary<int, CacheItem>();
        private bool myUseCaching = true;
        /// <summary>
        /// Largest number of blocks kept before one is evicted.
        /// </summary>
        private int myCacheThreshold = 5;

        private const int CacheListCount = 100;
        
        public ITreeNodeStateProvider Provider { get; private set; }

        public TreeToListAdapter(ITreeNodeStateProvider treeNodeStateProvider)
        {
            Provider = treeNodeStateProvider;
            Provider.ItemsInvalidated += (provider => RedrawRequired());
        }

        private void RedrawRequired()
        {
            // The cache is cleared before notifying, so listeners that re-read items during the
            // Reset fetch fresh nodes rather than stale blocks.
            myCache.Clear();
            OnPropertyChanged("Count");
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public override int IndexOf(INodeState item)
        {
            var result = Provider.TraverseIndex(item);
            return result;
        }

        public override INodeState this[int index]
        {
            get
            {
                if (!UseCaching)
                {
                    return Provider.FetchRange(index, 1).First();
                }

                
                // Example: index 257 gives offset 57 inside the block that starts at 200.
                var secondNodePosition = (index%CacheListCount);
                var firstNodePosition = index - secondNodePosition;
                CacheItem cacheItem;

                myCache.TryGetValue(firstNodePosition, out cacheItem);
                if (cacheItem != null)
                {
                    return cacheItem.Items[secondNodePosition];
                }

                // The last block may be short: with 230 visible nodes, the block at 200 fetches
                // only 30 items.
                cacheItem = new CacheItem()
                              {
                                  Items = 
                                      Provider.FetchRange(firstNodePosition, Math.Min(CacheListCount, Provider.VisibleNodeCount - firstNodePosition)).ToArray(),
                                  Timestamp = myCacheTimestamp++
                              };
                myCache[firstNodePosition] = cacheItem;


                // Eviction runs after insertion, so at most one block over the threshold is ever
                // held. The returned block is still read from the local reference even if it was
                // the one removed.
                RemoveMinTime();
                return cacheItem.Items[secondNodePosition];
            }

            set
            {
                throw new InvalidOperationException("List is readonly");
            }
        }

        /// <summary>
        /// Scans every block for the smallest timestamp and removes just that one.
        /// </summary>
        private void RemoveMinTime()
        {
            if (myCache.Count <= myCacheThreshold)
            {
                return;
            }

            CacheItem minCacheItem = null;
            int minCacheIndex = -1;
            foreach (var pairStateValue in myCache)
            {
                if (minCacheItem == null || minCacheItem.Timestamp > pairStateValue.Value.Timestamp)
                {
                    minCacheIndex = pairStateValue.Key;
                    minCacheItem = pairStateValue.Value;
                }
            }

            myCache.Remove(minCacheIndex);
        }

        public override int Count
        {
            get 
            {
                return Provider.VisibleNodeCount;
            }
        }
        
        /// <summary>
        /// One fetched block of consecutive visible nodes plus its creation stamp.
        /// </summary>
        private class CacheItem
        {
            public INodeState[] Items; 
            public int Timestamp;
        }

        /// <summary>
        /// Changing the mode discards all cached blocks.
        /// </summary>
        public bool UseCaching
        {
            get
            {
                return myUseCaching;
            }

            set
            {
                myUseCaching = value;
                myCache.Clear();
            }
        }

        /// <summary>
        /// Assigned only when a block is created, never on a cache hit, so eviction follows
        /// creation order rather than recent use.
        /// </summary>
        private int myCacheTimestamp;

        /// <summary>
        /// Changing the threshold discards all cached blocks rather than trimming them.
        /// </summary>
        public int CacheThreshold
        {
            get { return myCacheThreshold; }
            set
            {
                myCacheThreshold = value;
                myCache.Clear();
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The handler is copied first so that an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            var collectionChanged = CollectionChanged;
            if (collectionChanged != null) collectionChanged(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null) propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
