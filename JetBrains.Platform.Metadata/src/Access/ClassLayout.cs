/*
 * Immutable record of a type's layout read from metadata: its packing size, its total class size
 * and a read-only map from field tokens to field offsets.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
  public class ClassLayout
  {
    private readonly int myPackingSize;
    private readonly int myClassSize;
    private readonly ReadOnlyDictionary<MetadataToken, int> myFieldOffsets;

    public ClassLayout(int packingSize, int classSize, IDictionary<MetadataToken, int> fieldOffsets)
    {
      myPackingSize = packingSize;
      myFieldOffsets = new ReadOnlyDictionary<MetadataToken, int>(fieldOffsets);
      myClassSize = classSize;
    }
	
    /// <summary>
    /// Shared instance with zero packing, zero size and no field offsets, for use where no layout
    /// is given.
    /// </summary>
    public readonly static ClassLayout Empty = new ClassLayout(0, 0, new Dictionary<MetadataToken, int>());

    #region Properties

    public ReadOnlyDictionary<MetadataToken, int> FieldOffsets
    {
      get { return myFieldOffsets; }
    }

    public int PackingSize
    {
      get { return myPackingSize; }
    }

    public int ClassSize
    {
      get { return myClassSize; }
    }

    #endregion
  }
}
