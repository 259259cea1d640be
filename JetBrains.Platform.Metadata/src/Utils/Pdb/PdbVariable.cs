/*
 * Keeps the slot index and name of a local variable slot, taken from an AttrSlotSym at
 * construction.
 */
using JetBrains.Metadata.Utils.Pdb.CvStruct;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbVariable
  {
    private readonly string myName;
    private readonly uint mySlotIndex;

    internal PdbVariable(AttrSlotSym attrSlotSym)
    {
      mySlotIndex = attrSlotSym.SlotIndex;
      myName = attrSlotSym.Name;
    }

    public uint SlotIndex
    {
      get { return mySlotIndex; }
    }

    public string Name
    {
      get { return myName; }
    }
  }
}
