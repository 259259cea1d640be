/*
 * Sorts a list in place with a top-down merge sort that keeps equal items in their original order.
 * One temporary array of the list's length is allocated per call and shared by every recursive
 * step; each step merges two sorted halves into the same index range of that array and copies it
 * back.
 */
using System.Collections.Generic;

namespace JetBrains.Util
{
  public static class StableSorter
  {
    public static void Sort<T>(IList<T> list, IComparer<T> comparer)
    {
      // Empty and one-element lists are already sorted and need no buffer.
      if (list.Count < 2)
        return;
      T[] tmpArray = new T[list.Count];
      SortList(list, tmpArray, 0, list.Count - 1, comparer);
    }

    private static void SortList<T>(IList<T> list, T[] temp, int startIndex, int endIndex, IComparer<T> comparer)
    {
      if (endIndex == startIndex)
        return;
      if (endIndex - startIndex == 1)
      {
        // Swapping only on a positive result keeps an equal pair in order.
        if (comparer.Compare(list[startIndex], list[endIndex]) > 0)
        {
          T tmp = list[startIndex];
          list[startIndex] = list[endIndex];
          list[endIndex] = tmp;
        }
        return;
      }
      // Example: range 0..4 splits at 2 into 0..2 and 3..4.
      int middleIndex = (startIndex + endIndex) / 2;
      SortList(list, temp, startIndex, middleIndex, comparer);
      SortList(list, temp, middleIndex + 1, endIndex, comparer);
      Merge(list, temp, startIndex, middleIndex, endIndex, comparer);
      for (int i = startIndex; i <= endIndex; ++i)
      {
        list[i] = temp[i];
      }
    }

    private static void Merge<T>(IList<T> list, T[] temp, int startIndex, int mediumIndex, int endIndex, IComparer<T> comparer)
    {
      int resultIndex = startIndex;
      int firstSubListIndex = startIndex;
      int secondSubListIndex = mediumIndex + 1;
      while (firstSubListIndex <= mediumIndex && secondSubListIndex <= endIndex)
      {
        T item1 = list[firstSubListIndex];
        T item2 = list[secondSubListIndex];
        // On a tie the left item is taken, which makes the sort stable.
        if (comparer.Compare(item1, item2) > 0)
        {
          temp[resultIndex] = item2;
          ++secondSubListIndex;
        }
        else
        {
          temp[resultIndex] = item1;
          ++firstSubListIndex;
        }
        ++resultIndex;
      }
      while (firstSubListIndex <= mediumIndex)
        temp[resultIndex++] = list[firstSubListIndex++];
      while (secondSubListIndex <= endIndex)
        temp[resultIndex++] = list[secondSubListIndex++];
    }
  }
}
