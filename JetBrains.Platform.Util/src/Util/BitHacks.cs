namespace JetBrains.Util
{
  public static class BitHacks
  {
    // table for Log2 function below.
    private static readonly int[] Log2Lookup;

    #region Constructors

    /// <summary>
    /// Entry j holds floor(log2 j) for 1..255; entry 0 is 0, so Log2(0) also returns 0.
    /// </summary>
    static BitHacks()
    {
      Log2Lookup = new int[256];
      Log2Lookup[0] = 0;
      for (int i = 0; i < 8; i++)
      {
        for (int j = 1 << i; j < (1<<(i+1)); j++ )
        {
          Log2Lookup[j] = i;
        }
      }
    }

    #endregion Constructors

    /// <summary>
    /// Calculates log round to low for an integer.
    /// </summary>
    public static int Log2(int x)
    {
      // Picks the highest non-zero byte and looks it up, e.g. 1000 >= 256 gives 8 + Log2Lookup[3]
      // = 9.
      if (x >= 1<<16)
      {
        if (x >= 1<<24)
          return 24 + Log2Lookup[x >> 24];
        return 16 + Log2Lookup[x >> 16];
      } // else
      if (x >= 1 << 8)
        return 8 + Log2Lookup[x >> 8];

      // Negative x falls through to here and indexes the table out of range.
      return Log2Lookup[x];
    }

    /// <summary>
    /// Counts number of sets in an integer
    /// </summary>
    public static int NumberOfBitSet(int x)
    {
      unchecked
      {
        // Parallel bit count: pair sums, then nibble sums, then the multiply adds all byte sums
        // into the top byte.
        x -= (x >> 1) & 0x55555555;
        x = (x & 0x33333333) + ((x >> 2) & 0x33333333);
        return (((x + (x >> 4)) & (int) 0x0F0F0F0F)*(0x01010101)) >> 24;
      }
    }
  }
}
