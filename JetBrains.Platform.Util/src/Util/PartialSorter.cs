using System;
using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// Keeps the order a user chose by moving items, even when the content is replaced. Items that
  /// are not in the remembered order go to the end in the order the new content gives them.
  /// </summary>
  public class PartialSorter<T>
  {
    private readonly List<T> myOrder = new List<T>();
    private readonly List<T> myContent = new List<T>();

    public ICollection<T> OrderedContent { get { return myContent; } }

    public void SetContent(ICollection<T> content)
    {
      myContent.Clear();
      // Remembered items come first, but only those still present in the new content. Items
      // dropped from the content stay in myOrder, so they get back their place if they return
      // later.
      foreach (var item in myOrder)
      {
        if (content.Contains(item))
          myContent.Add(item);
      }
      foreach (var item in content)
      {
        // Contains on a List makes this quadratic, and it also collapses duplicates in the content
        // to one entry.
        if (!myContent.Contains(item))
          myContent.Add(item);
      }
    }

    /// <summary>
    /// Swaps argument member of OrderedContent with the element before, and always keeps the result order
    /// Cannot be applied on first element
    /// </summary>
    public void MoveUp(T item)
    {
      var replacedItem = MoveUpInContent(item);
      // Both swapped items must be in myOrder before the swap there. Otherwise an item that was
      // never moved would keep no position relative to the moved one.
      Remember(item);
      Remember(replacedItem);
      MoveUpInOrder(item);
    }

    /// <summary>
    /// Swaps argument member of OrderedContent with the element right after, and always keeps the result order
    /// Cannot be applied on last element
    /// </summary>
    public void MoveDown(T item)
    {
      var replacedItem = MoveDownInContent(item);
      Remember(item);
      Remember(replacedItem);
      MoveDownInOrder(item);
    }

    private void Remember(T item)
    {
      if (myOrder.Contains(item)) return;
      // A new item goes before the first remembered item that follows it in the content, so
      // myOrder keeps the content's order.
      var next = myContent.FindIndex(myContent.IndexOf(item) + 1, myOrder.Contains);
      myOrder.Insert(next < 0 ? myOrder.Count : myOrder.IndexOf(myContent[next]), item);
    }

    private T MoveUpInContent(T item)
    {
      var i = myContent.IndexOf(item);
      // IndexOf returns -1 for an item that is absent, so absent items are rejected here as well
      // as the first item.
      if (i <= 0) throw new ArgumentOutOfRangeException("item");
      var result = myContent[i - 1];
      // Inserting first shifts the original item to i + 1, which is the index removed next.
      myContent.Insert(i - 1, item);
      myContent.RemoveAt(i + 1);
      return result;
    }

    private T MoveDownInContent(T item)
    {
      var i = myContent.IndexOf(item);
      // An absent item gives i = -1 and is not rejected here. It then gets inserted at index 1,
      // and the item at index -1 is removed, which throws.
      if (i >= myContent.Count - 1) throw new ArgumentOutOfRangeException("item");
      var result = myContent[i + 1];
      // Inserting at i + 2 puts the item after its neighbour. Removing at i then drops the
      // original, which has not shifted.
      myContent.Insert(i + 2, item);
      myContent.RemoveAt(i);
      return result;
    }

    private void MoveUpInOrder(T item)
    {
      // The content is already swapped, so the neighbour the item passed now follows it there. In
      // myOrder the item is placed directly before that neighbour.
      var other = myContent[myContent.IndexOf(item) + 1];
      myOrder.Remove(item);
      myOrder.Insert(myOrder.IndexOf(other), item);
    }

    private void MoveDownInOrder(T item)
    {
      var other = myContent[myContent.IndexOf(item) - 1];
      myOrder.Remove(item);
      myOrder.Insert(myOrder.IndexOf(other) + 1, item);
    }
  }
}
