namespace JetBrains.Util.Diff
{
  public enum DiffFragmentType
  {
    /// <summary>The items of both ranges are equal.</summary>
    NoChange,
    /// <summary>Items of the old sequence that the new one lacks; the new range is empty.</summary>
    Removed,
    /// <summary>Items of the new sequence that the old one lacks; the old range is empty.</summary>
    Added,
    /// <summary>Old items replaced by other new ones; both ranges are non-empty.</summary>
    Changed,
    Same = NoChange
  }

  /// <summary>
  /// One step of a difference between two sequences: a range of item indexes in the old one and in the new one.
  /// </summary>
  public class DiffFragment
  {
    private readonly DiffFragmentType myType;
    private readonly TextRange myRangeOld;
    private readonly TextRange myRangeNew;

    public DiffFragment(DiffFragmentType type, TextRange rangeOld, TextRange rangeNew)
    {
      myType = type;
      myRangeOld = rangeOld;
      myRangeNew = rangeNew;
    }

    public DiffFragmentType Type
    {
      get { return myType; }
    }

    public TextRange RangeOld
    {
      get { return myRangeOld; }
    }

    public TextRange RangeNew
    {
      get { return myRangeNew; }
    }

    public override string ToString()
    {
      return string.Format("{0} {1} {2}", myType, myRangeOld, myRangeNew);
    }
  }
}
