using System;

namespace JetBrains.Util.dataStructures
{
  public static class FibFinder
  {
    /// <summary>
    /// finds index of the smallest fib number not less than x
    /// </summary>
    /// <param name="x">number to approximate</param>
    /// <param name="lo">low border</param>
    /// <param name="hi">high border</param>
    /// <returns>index of the smallest number not less than x</returns>
    private static int SearchHiIndexFor(int x, int lo, int hi)
    {
      while (hi - lo > 1)
      {
        // Invariant: FibSeq[lo] < x <= FibSeq[hi], so hi is the answer once the gap closes to 1.
        int mid = (lo + hi) >> 1;
        if (FibSeq[mid] >= x)
        {
          hi = mid;
        }
        else
        {
          lo = mid;
        }
      }
      return hi;
    }

    // ReSharper disable UnusedMember.Global
    public static int NextFib(int x)
    // ReSharper restore UnusedMember.Global
    {
      return FibSeq[NextFibIndex(x)];
    }

    public static int NextFibIndex(int x)
    {
      // Values above 1836311903, the last entry, have no index; beyond it the next Fibonacci
      // number exceeds int.MaxValue.
      if (x > FibSeq[FibSeq.Length - 1])
        throw new ArgumentOutOfRangeException("Value is too big: " + x);
      // Small values are their own index: 2 gives FibSeq[2]=2 and 3 gives FibSeq[3]=3; 1 maps to
      // index 1, and 0 to index 0, value 1.
      if (x <= 3)
        return x;

      // Search starts at lo=0 with x > 3 >= FibSeq[0], which satisfies the loop invariant.
      // Example: x=10 gives index 6, value 13.
      return SearchHiIndexFor(x, 0, FibSeq.Length - 1);
    }

    public static readonly int[] FibSeq = {
      1, 1,
      2, 3, 5, 8,
      13, 21, 34, 55,
      89, 144, 233, 377,
      610, 987, 1597, 2584,
      4181, 6765, 10946, 17711,
      28657, 46368, 75025, 121393,
      196418, 317811, 514229, 832040,
      1346269, 2178309, 3524578, 5702887,
      9227465, 14930352, 24157817, 39088169,
      63245986, 102334155, 165580141, 267914296,
      433494437, 701408733, 1134903170, 1836311903
    };
  }
}
