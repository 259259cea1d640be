/*
 * Inclusive range of row ids within one metadata table, with a length and an enumerator that
 * yields a token for each row id from start to end. An end below the start means the range is
 * empty; both Empty and CreateEmptyRange use start 0 and end -1.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.Metadata.Access
{
  [StructLayout(LayoutKind.Auto)]
  public struct MetadataTokenRange
  {
    public static readonly MetadataTokenRange Empty = new MetadataTokenRange(MetadataTableId.Assembly, 0, -1);

    public MetadataTokenRange(MetadataTableId tableId, int startRid, int endRid)
    {
      myTableId = tableId;
      myStartRid = startRid;
      myEndRid = endRid;
    }

    public int EndRid
    {
      get { return myEndRid; }
    }

    public int StartRid
    {
      get { return myStartRid; }
    }

    public MetadataTableId TableId
    {
      get { return myTableId; }
    }

    /// <summary>
    /// Inclusive count, clamped at zero: for example, rows 3 to 5 give 3, and 0 to -1 gives 0.
    /// </summary>
    public int Length
    {
      get
      {
        var result = myEndRid - myStartRid + 1;
        if (result < 0)
          return 0;
        return result;
      }
    }

    /// <summary>
    /// Returns the struct enumerator, so foreach binds to it by pattern without boxing.
    /// </summary>
    public Enumerator GetEnumerator()
    {
      return new Enumerator(this);
    }

    public static MetadataTokenRange CreateEmptyRange(MetadataTableId tableId)
    {
      return new MetadataTokenRange(tableId, 0, -1);
    }

    private readonly int myEndRid;
    private readonly int myStartRid;
    private readonly MetadataTableId myTableId;

    [StructLayout(LayoutKind.Auto)]
    public struct Enumerator
    {
      private readonly MetadataTokenRange myRange;
      private int myIndex;

      internal Enumerator(MetadataTokenRange range)
      {
        myRange = range;
        myIndex = -1;
      }

      /// <summary>
      /// The first call jumps from -1 to the start row id, and later calls step by one; with start
      /// 0 and end -1, the first call already returns false.
      /// </summary>
      public bool MoveNext()
      {
        if (myIndex < myRange.myStartRid)
        {
          myIndex = myRange.myStartRid;
        }
        else
        {
          myIndex++;
        }
        return myIndex <= myRange.myEndRid;
      }

      public MetadataToken Current
      {
        get
        {
          if (myIndex < myRange.myStartRid || myIndex > myRange.myEndRid)
          {
            throw new InvalidOperationException("Enumeration was not started or already ended");
          }
          return new MetadataToken(myRange.myTableId, myIndex);
        }
      }

      public void Dispose()
      {
      }
    }
  }
}
