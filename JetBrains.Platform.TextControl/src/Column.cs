/*
 * Represents a text-control column as one of two kinds: a character at a document offset, or a
 * spot in virtual space with a VirtualSpaceType. The constructor used fixes the kind. The Offset
 * and VirtualSpaceType getters throw IncorrectColumnType when read on the other kind, so callers
 * check Type first.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.TextControl
{
  public class IncorrectColumnType : Exception
  {
  }


  public struct Column
  {
    public Column(int documenOffset)
    {
      myType = ColumnType.DOCUMENT_CHAR;
      myDocumenOffset = documenOffset;
      // Assigned only so every field is set; in this mode the value can't be read, because the
      // VirtualSpaceType getter throws.
      myVirtualSpaceType = VirtualSpaceType.BEYOND_EOL;
    }

    public Column(VirtualSpaceType virtualSpaceType)
    {
      myType = ColumnType.VIRTUAL_SPACE;
      myVirtualSpaceType = virtualSpaceType;
      // Placeholder that can't be read, because Offset throws for virtual-space columns.
      myDocumenOffset = -1;
    }

    public ColumnType Type
    {
      [Pure]
      get { return myType; }
    }

    public int Offset
    {
      [Pure]
      get
      {
        if (myType != ColumnType.DOCUMENT_CHAR)
          throw new IncorrectColumnType();

        return myDocumenOffset;
      }
    }

    public VirtualSpaceType VirtualSpaceType
    {
      [Pure]
      get
      {
        if (myType != ColumnType.VIRTUAL_SPACE)
          throw new IncorrectColumnType();

        return myVirtualSpaceType;
      }
    }

    private readonly ColumnType myType;
    private readonly int myDocumenOffset;
    private readonly VirtualSpaceType myVirtualSpaceType;
  }
}
