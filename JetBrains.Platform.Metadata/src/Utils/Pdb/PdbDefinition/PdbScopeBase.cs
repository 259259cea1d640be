/*
 * Builds a scope from the symbol records between the stream's current position and end, copying
 * the gathered constants, slots and namespaces into arrays.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils.Pdb.CvStruct;

namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  internal class PdbScopeBase
  {
    public PdbConstant[] Constants;
    public AttrSlotSym[] Slots;
    public string[] UsedNamespaces;
    public uint Address;
    public uint Offset;
    public uint Length;
    public uint TypeIndex;

    internal PdbScopeBase(uint funcOffset, uint address, uint len, uint end, IBinaryReader stream)
    {
      Address = address;
      // Offset is relative to the function start, e.g. address 0x1050 with funcOffset 0x1000 gives
      // 0x50.
      Offset = address - funcOffset;
      Length = len;
      TypeIndex = 0;

      List<string> usedNamespaces = new List<string>();
      List<AttrSlotSym> slots = new List<AttrSlotSym>();
      List<PdbConstant> constants = new List<PdbConstant>();

      PdbScopeVisitor visitor = new PdbScopeVisitor(Address, slots, usedNamespaces, constants);
      // Records from nested blocks are included through the visitor's recursion.
      PdbParser.ParseSymbolDefinitions(stream, (int)stream.Position, (int)end, visitor);

      Constants = constants.ToArray();
      Slots = slots.ToArray();
      UsedNamespaces = usedNamespaces.ToArray();
    }
  }
}
