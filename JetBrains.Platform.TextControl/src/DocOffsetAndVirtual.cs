/*
 * A position in a document, made of a character offset plus a count of virtual spaces after it;
 * the constructors reject a negative value for either. Values are ordered by offset first and by
 * virtual count only when the offsets are equal. Max, Min, CompareTo and equality all follow that
 * order. IsInVirtualSpace reports any positive virtual count.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl
{
  public struct DocOffsetAndVirtual : IEquatable<DocOffsetAndVirtual>, IComparable<DocOffsetAndVirtual>
  {
    /// <summary>
    /// The virtual count is stored as a bare int. A value built from TextControlColumn or DocColumn
    /// units therefore reads back unchanged in either unit through DocVirtualDelta or
    /// TextControlVirtualDelta, with no conversion between the two.
    /// </summary>
    readonly int myNeutralVirtualDelta;
    readonly int myOffset;      

    //  ---------------------------------------------------

    public DocOffsetAndVirtual(int offset, Int32<TextControlColumn> virtualDelta)
    {
      // Both checks run before any field is assigned, so a negative offset or negative virtual
      // count throws and no value is built.
      if (offset < 0)
      {
        throw new ArgumentOutOfRangeException("offset", offset, "The document offset must be nonnegative.");
      }
      if (virtualDelta < Int32<TextControlColumn>.O)
      {
        throw new ArgumentOutOfRangeException("virtualDelta", virtualDelta, "The virtual spaces count must be nonnegative.");
      }
      myOffset                = offset;
      myNeutralVirtualDelta = (int)virtualDelta;
    }
    public DocOffsetAndVirtual(int offset, Int32<DocColumn> virtualDelta)
    {
      if (offset < 0)
      {
        throw new ArgumentOutOfRangeException("offset", offset, "The document offset must be nonnegative.");
      }
      if (virtualDelta < Int32<DocColumn>.O)
      {
        throw new ArgumentOutOfRangeException("virtualDelta", virtualDelta, "The virtual spaces count must be nonnegative.");
      }
      myOffset                = offset;
      myNeutralVirtualDelta = (int)virtualDelta;
    }

    //  ---------------------------------------------------

    public DocOffsetAndVirtual(int docoffset) : this(docoffset, Int32<TextControlColumn>.O) {}

    //  ---------------------------------------------------

    public Int32<DocColumn>        DocVirtualDelta     { get { return (Int32<DocColumn>)myNeutralVirtualDelta; } }
    /// <summary>
    /// True for any positive virtual count, whatever the offset.
    /// </summary>
    public bool                    IsInVirtualSpace    { get { return myNeutralVirtualDelta > 0; } }
    public int                     Offset              { get { return myOffset; } }
    public Int32<TextControlColumn> TextControlVirtualDelta { get { return (Int32<TextControlColumn>)myNeutralVirtualDelta; } }
    //  -------------------------------------------------

    [NotNull]
    public static DocOffsetAndVirtual Max([NotNull] DocOffsetAndVirtual l1, [NotNull] DocOffsetAndVirtual l2)
    {
      // On a full tie l2 is returned. For example, (5, 0) and (5, 2) give (5, 2), while (6, 0)
      // beats (5, 9) because the offset decides first.
      if (l1.Offset < l2.Offset) return l2;
      if (l2.Offset < l1.Offset) return l1;
      if (l1.myNeutralVirtualDelta < l2.myNeutralVirtualDelta) return l2;
      if (l2.myNeutralVirtualDelta < l1.myNeutralVirtualDelta) return l1;
      return l2;
    }

    [NotNull]
    public static DocOffsetAndVirtual Min([NotNull] DocOffsetAndVirtual l1, [NotNull] DocOffsetAndVirtual l2)
    {
      // Uses the same order as Max, but a full tie returns l1 instead of l2; the two are equal in
      // that case anyway.
      if (l1.Offset < l2.Offset) return l1;
      if (l2.Offset < l1.Offset) return l2;
      if (l1.myNeutralVirtualDelta < l2.myNeutralVirtualDelta) return l1;
      if (l2.myNeutralVirtualDelta < l1.myNeutralVirtualDelta) return l2;
      return l1;
    }

    //  -------------------------------------------------

    public static bool operator ==(DocOffsetAndVirtual left, DocOffsetAndVirtual right) { return left.Equals(right); }
    public static bool operator !=(DocOffsetAndVirtual left, DocOffsetAndVirtual right) { return !left.Equals(right); }

    //  ---------------------------------------------------------------------------

    [Pure]
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      return obj is DocOffsetAndVirtual && Equals((DocOffsetAndVirtual)obj);
    }
    [Pure]
    public override int GetHashCode() { return myOffset * 397 ^ myNeutralVirtualDelta; }

    [NotNull]
    public override string ToString() { return string.Format("(DocOffset: {0:N0}, VirtualSpaces: {1:N0})", myOffset, myNeutralVirtualDelta); }

    #region IEquatable<DocOffsetAndVirtual>

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type. 
    /// </summary>
    /// <returns>
    /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
    /// </returns>
    /// <param name="other">An object to compare with this object.</param>
    [Pure]
    public bool Equals(DocOffsetAndVirtual other) { return other.myOffset == myOffset && other.myNeutralVirtualDelta == myNeutralVirtualDelta; }

    /// <summary>
    /// This explicit implementation is reachable only through the IComparable interface, for
    /// example by Comparer&lt;T&gt;.Default in a sort. It orders the same way as Max and Min and
    /// returns a negative result when this value comes first.
    /// </summary>
    int IComparable<DocOffsetAndVirtual>.CompareTo(DocOffsetAndVirtual other)
    {
      int off = myOffset.CompareTo(other.myOffset);
      if (off != 0) return off;
      return myNeutralVirtualDelta.CompareTo(other.myNeutralVirtualDelta);
    }

    #endregion
  }
}
