/*
 * Packs a compaction mode and one numeric threshold into eight bytes: the threshold is either a
 * free-slot count or a free-to-total size ratio, both stored in the same four bytes at offset 0,
 * with the flags at offset 4.
 */
using System.Runtime.InteropServices;

namespace JetBrains.Util.dataStructures
{
  using Fib = FibFinder;

  /// <summary> Policy of compaction and expanding capacity
  /// <seealso cref="MultimapStorage{TValue}"/> 
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct CompactionPolicy
  {
    [FieldOffset(sizeof (int))]
    private readonly CompactionPolicyEnum myFlags;
    [FieldOffset(0)]
    private readonly float myFreeToAllSizeRatio;
    /// <summary>
    /// Shares its bytes with myFreeToAllSizeRatio; only the one set by the constructor used is
    /// meaningful, and reading the other reinterprets the same bits.
    /// </summary>
    [FieldOffset(0)]
    private readonly int myFreeCount;

    /// <summary>
    /// Uses the ratio form, so FreeCount on this value reads the bit pattern of 0.5f.
    /// </summary>
    public static readonly CompactionPolicy DefaultFibGrow = new CompactionPolicy(
        CompactionPolicyEnum.Auto | CompactionPolicyEnum.CompactWhenEmptyToAllRatioTooHigh, 0.5f);

    public static readonly CompactionPolicy DefaultExactFit = new CompactionPolicy(
        CompactionPolicyEnum.Manual, 0);

    public CompactionPolicy(CompactionPolicyEnum flags, int freeCount)
    {
      // Order matters: the overlapped field is zeroed first and then overwritten by the real
      // value; writing 0f last would wipe freeCount to 0.
      myFreeToAllSizeRatio = 0f;
      myFreeCount = freeCount;
      myFlags = flags;
    }

    public CompactionPolicy(CompactionPolicyEnum flags, float freeToAllSizeRatio)
    {
      // Same ordering rule as above: the ratio must be written after the zeroed count.
      myFreeCount = 0;
      myFreeToAllSizeRatio = freeToAllSizeRatio;
      myFlags = flags;
    }

    public float FreeToAllSizeRatio
    {
      get { return myFreeToAllSizeRatio; }
    }
    public int FreeCount
    {
      get { return myFreeCount; }
    }
    public CompactionPolicyEnum Flags
    {
      get { return myFlags; }
    }

    public bool CompactToExactSizeOnManualCompact
    {
      get { return (myFlags & CompactionPolicyEnum.CompactToExactFitOnManualCompact) != 0; }
    }
  }
}
