/*
 * Represents an array type read from metadata, either a single-dimension vector or a general array
 * with a rank, per-dimension sizes and lower bounds. Its full name is built on first use by
 * appending bracket text to the element type's name, and that text comes from the static
 * GetRankText, which other code can also call. Type info and full name are cached after first
 * access, while resolution and assembly qualification are taken from the element type.
 */
using System.Text;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Array type in metadata.
  /// </summary>
  public class MetadataArrayType : MetadataTypeBase, IMetadataArrayType
  {
    private readonly IMetadataType myElementType;
    private readonly uint myRank;
    /// <summary>
    /// Sizes and lower bounds may be shorter than the rank; GetRankText prints dimensions past
    /// their ends without that part.
    /// </summary>
    private readonly uint[] mySizes;
    private readonly int[] myLBounds;
    private IMetadataArrayTypeInfo myTypeInfo;
    private string myFullName;
    private readonly bool myIsVector;

    #region Constructor (implicitly initialized node)
    /// <summary>
    /// The rank, size and bound arrays are stored as given, and the result is not a vector even for
    /// rank 1, so its name comes from GetRankText.
    /// </summary>
    public MetadataArrayType(IMetadataType elementType, uint rank, uint[] sizes, int[] lBounds,
                             IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myElementType = elementType;
      myRank = rank;
      mySizes = sizes;
      myLBounds = lBounds;
      myIsVector = false;
    }

    /// <summary>
    /// Constructor for vector.
    /// </summary>
    public MetadataArrayType(IMetadataType elementType, IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myElementType = elementType;
      myRank = 1;
      // A vector has no sizes or bounds; IsVector makes RankText print "[]" rather than the "[*]"
      // GetRankText gives for this shape.
      mySizes = EmptyArray<uint>.Instance;
      myLBounds = EmptyArray<int>.Instance;
      myIsVector = true;
    }
    #endregion

    #region Implementation of IMetadataArrayType
    public IMetadataType ElementType
    {
      get
      {
        return myElementType;
      }
    }

    public bool IsVector
    {
      get
      {
        return myIsVector;
      }
    }

    public uint Rank
    {
      get
      {
        return myRank;
      }
    }

    public uint[] Sizes
    {
      get
      {
        return mySizes;
      }
    }

    public int[] LBounds
    {
      get
      {
        return myLBounds;
      }
    }

    public IMetadataArrayTypeInfo TypeInfo
    {
      get
      {
        return myTypeInfo ?? (myTypeInfo = new MetadataArrayTypeInfo(this));
      }
    }

    public override bool IsResolved
    {
      get
      {
        // The array counts as resolved only when both the base and the element type are.
        if (!base.IsResolved)
          return false;
        return ElementType.IsResolved;
      }
    }
    #endregion

    #region Implementation of IMetadataTypeVisitor
    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitArrayType(this);
    }
    #endregion

    #region Implementation of IMetadataTypeTransformer
    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformArrayType(this);
    }
    #endregion

    #region Overriden from base.
    public override string FullName
    {
      get
      {
        // Computed once; for example, element name System.Int32 on a vector gives System.Int32[].
        return myFullName ?? (myFullName = myElementType.FullName + RankText);
      }
    }
    #endregion

    #region Private implementation
    /// <summary>
    /// Return rank text for Array type.
    /// </summary>
    private string RankText
    {
      get
      {
        if (IsVector)
          return "[]";
        return GetRankText(myRank, mySizes, myLBounds);
      }
    }
    #endregion

    #region Other public methods
    /// <summary>
    /// Return rank text for Array type.
    /// </summary>
    public static string GetRankText(uint rank, uint[] sizes, int[] lBounds)
    {
      // A rank-1 array with no sizes or bounds prints as [*], which keeps it apart from a vector's
      // [].
      if (rank == 1 && sizes.Length == 0 && lBounds.Length == 0)
        return "[*]";

      var sb = new StringBuilder();

      sb.Append('[');

      // [l...u,l2...u2] etc.
      for (int i = 0; i < rank; i++)
      {
        bool hasLbound = lBounds.Length > i;
        bool hasSize = sizes.Length > i;

        if (i > 0)
          sb.Append(',');

        if (hasLbound)
          sb.AppendFormat("{0}...", lBounds[i]);

        if (hasSize)
        {
          // With a bound, the upper index is lower + size - 1, so bound 2 and size 3 print 2...4.
          // A size without a bound prints as is, so sizes 5 and 3 give [5,3]. A dimension with
          // neither prints empty, so rank 2 gives [,].
          if (hasLbound)
            sb.Append(sizes[i] + lBounds[i] - 1);
          else
            sb.Append(sizes[i]);
        }
      }

      sb.Append(']');

      return sb.ToString();
    }
    #endregion

    #region Overriden methods
    public override string AssemblyQualification
    {
      get
      {
        // The assembly qualification is the element type's.
        return myElementType.AssemblyQualification;
      }
    }
    #endregion
  }
}
