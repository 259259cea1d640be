/*
 * Keeps a strip's pages in order. Collection<T> routes each add, insert, remove, indexer set and
 * clear through the four overrides, which keep the owning TabStrip and each page in sync. Each
 * override calls NotifyCollectionChanging, changes the list, raises its public event, updates page
 * owners through SetOwner and ends with NotifyCollectionChanged; Clear unsets owners before
 * emptying the list. The four events use lock-free add and remove accessors. Move calls the base
 * methods directly, so it raises none of these events or notifications and leaves owners
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.Annotations;

namespace JetBrains.CommonControls
{
  public class TabStripPageCollection : Collection<TabStripPage>
  {
    /// <summary>
    /// Each collection is bound to one strip for its lifetime; null is rejected.
    /// </summary>
    public TabStripPageCollection([NotNull] TabStrip tabStrip)
    {
      if (tabStrip == null)
        throw new ArgumentNullException("tabStrip");
      myTabStrip = tabStrip;
    }

    private readonly TabStrip myTabStrip;

    #region Event Members

    /// <summary>
    /// Same compare-and-swap loop as the other events: the swap succeeds only if the field still
    /// holds the delegate read at the start of the pass, otherwise the loop retries.
    /// </summary>
    public event TabPageEventHandler PageAdded
    {
      add
      {
        TabPageEventHandler current;
        TabPageEventHandler currentOriginal;
        do
        {
          currentOriginal = myPageAdded;
          current = (TabPageEventHandler) Delegate.Combine(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPageAdded, current, currentOriginal) != currentOriginal);
      }
      remove
      {
        TabPageEventHandler current;
        TabPageEventHandler currentOriginal;
        do
        {
          currentOriginal = myPageAdded;
          current = (TabPageEventHandler) Delegate.Remove(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPageAdded, current, currentOriginal) != currentOriginal);
      }
    }

    private TabPageEventHandler myPageAdded;

    public event TabPageEventHandler PageRemoved
    {
      add
      {
        TabPageEventHandler current;
        TabPageEventHandler currentOriginal;
        do
        {
          currentOriginal = myPageRemoved;
          current = (TabPageEventHandler) Delegate.Combine(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPageRemoved, current, currentOriginal) != currentOriginal);
      }
      remove
      {
        TabPageEventHandler current;
        TabPageEventHandler currentOriginal;
        do
        {
          currentOriginal = myPageRemoved;
          current = (TabPageEventHandler) Delegate.Remove(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPageRemoved, current, currentOriginal) != currentOriginal);
      }
    }

    private TabPageEventHandler myPageRemoved;

    public event EventHandler PagesCleared
    {
      add
      {
        EventHandler current;
        EventHandler currentOriginal;
        do
        {
          currentOriginal = myPagesCleared;
          current = (EventHandler) Delegate.Combine(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPagesCleared, current, currentOriginal) != currentOriginal);
      }
      remove
      {
        EventHandler current;
        EventHandler currentOriginal;
        do
        {
          currentOriginal = myPagesCleared;
          current = (EventHandler) Delegate.Remove(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPagesCleared, current, currentOriginal) != currentOriginal);
      }
    }

    private EventHandler myPagesCleared;

    public event TabPageEventHandler PageChanged
    {
      add
      {
        TabPageEventHandler current;
        TabPageEventHandler currentOriginal;
        do
        {
          currentOriginal = myPageChanged;
          current = (TabPageEventHandler) Delegate.Combine(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPageChanged, current, currentOriginal) != currentOriginal);
      }
      remove
      {
        TabPageEventHandler current;
        TabPageEventHandler currentOriginal;
        do
        {
          currentOriginal = myPageChanged;
          current = (TabPageEventHandler) Delegate.Remove(currentOriginal, value);
        } while (System.Threading.Interlocked.CompareExchange(ref myPageChanged, current, currentOriginal) != currentOriginal);
      }
    }

    private TabPageEventHandler myPageChanged;

    #endregion

    /// <summary>
    /// Adds pages one at a time, so each page gets its own Changing, PageAdded and Changed round.
    /// </summary>
    public void AddRange(System.Collections.Generic.ICollection<TabStripPage> items)
    {
      foreach (var page in items)
      {
        Add(page);
      }
    }

    /// <summary>
    /// The kind passed to the strip's NotifyCollectionChanging and NotifyCollectionChanged; for
    /// Clear the page argument is null.
    /// </summary>
    public enum CollectionChangeKind
    {
      Clear,
      Remove,
      Insert,
      Change,
    }

    /// <summary>
    /// Owners are unset while the items can still be enumerated. PagesCleared then fires with the
    /// collection already empty.
    /// </summary>
    protected override void ClearItems()
    {
      myTabStrip.NotifyCollectionChanging(null, CollectionChangeKind.Clear);

      foreach (var item in this)
        item.SetOwner(null);
      base.ClearItems();
      if (myPagesCleared != null)
        myPagesCleared(this, EventArgs.Empty);

      myTabStrip.NotifyCollectionChanged(null, CollectionChangeKind.Clear);
    }

    /// <summary>
    /// PageAdded handlers run before SetOwner, so during them the page's TabStrip is still what it
    /// was before insertion and Active is false.
    /// </summary>
    protected override void InsertItem(int index, TabStripPage item)
    {
      myTabStrip.NotifyCollectionChanging(item, CollectionChangeKind.Insert);

      base.InsertItem(index, item);
      if (myPageAdded != null)
        myPageAdded(this, new TabPageEventArgs(item));

      item.SetOwner(myTabStrip);

      myTabStrip.NotifyCollectionChanged(item, CollectionChangeKind.Insert);
    }

    /// <summary>
    /// The page is read first because the index no longer points to it after removal. PageRemoved
    /// receives the old index and the page, and the owner is cleared only after the handlers run.
    /// </summary>
    protected override void RemoveItem(int index)
    {
      TabStripPage item = this[index];

      myTabStrip.NotifyCollectionChanging(item, CollectionChangeKind.Remove);

      base.RemoveItem(index);
      if (myPageRemoved != null)
        myPageRemoved(this, new TabPageEventArgs(index, item));

      item.SetOwner(null);

      myTabStrip.NotifyCollectionChanged(item, CollectionChangeKind.Remove);
    }

    /// <summary>
    /// The notifications carry only the new page; the replaced page gets no removal event and just
    /// loses its owner. If a page is stored over itself, it is unowned and then reowned, so it ends
    /// up owned by this strip.
    /// </summary>
    protected override void SetItem(int index, TabStripPage item)
    {
      myTabStrip.NotifyCollectionChanging(item, CollectionChangeKind.Change);

      TabStripPage oldPage = this[index];
      base.SetItem(index, item);
      if (myPageChanged != null)
        myPageChanged(this, new TabPageEventArgs(index, item));

      oldPage.SetOwner(null);
      item.SetOwner(myTabStrip);

      myTabStrip.NotifyCollectionChanged(item, CollectionChangeKind.Change);
    }

    /// <summary>
    /// The index applies after removal. For example, with A,B,C, Move(C, 0) removes index 2 to give
    /// A,B, then inserts to give C,A,B. A page not in the collection gives oldIndex -1, and
    /// base.RemoveItem then throws ArgumentOutOfRangeException.
    /// </summary>
    public void Move(TabStripPage page, int index)
    {
      int oldIndex = IndexOf(page);
      if (oldIndex == index)
        return;
      base.RemoveItem(oldIndex);
      base.InsertItem(index, page);
    }
  }
}
