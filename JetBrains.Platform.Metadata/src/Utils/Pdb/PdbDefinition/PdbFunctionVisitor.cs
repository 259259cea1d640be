/*
 * Collects the slots, used namespaces and constants found in a function's symbol records into
 * collections the caller owns. A nested S_BLOCK32 is parsed by a new visitor sharing the same
 * collections, so the contents of inner blocks land in the same lists as the outer scope. Each
 * handler reads its record and then sets the position to stop, so trailing bytes are skipped and
 * the parser resumes at the next record header. The function variant also skips S_OEM records.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils.Pdb.CvStruct;
using JetBrains.Metadata.Utils.Pdb.Common;

namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  internal class PdbScopeVisitor : PdbDefinitionVisitorBase
  {
    private readonly ICollection<AttrSlotSym> mySlots;
    private readonly ICollection<string> myUsedNamespaces;
    private readonly ICollection<PdbConstant> myConstants;
    readonly uint myAddress;

    public PdbScopeVisitor(uint address, ICollection<AttrSlotSym> slots, ICollection<string> usedNamespaces, ICollection<PdbConstant> constants)
    {
      myAddress = address;
      mySlots = slots;
      myUsedNamespaces = usedNamespaces;
      myConstants = constants;
    }

    public override void Visit_S_BLOCK32(IBinaryReader moduleStream, int stop)
    {
      BlockSym32 block = BlockSym32.ReadFromStream(moduleStream);
      // The block's children start right after its own record and run to block.End, where the
      // caller's parser then expects the S_END record.
      moduleStream.Position = stop;
      PdbScopeVisitor visitor = new PdbScopeVisitor(myAddress, mySlots, myUsedNamespaces, myConstants);
      PdbParser.ParseSymbolDefinitions(moduleStream, (int)(moduleStream.Position), (int)block.End, visitor);
    }

    public override void Visit_S_MANSLOT(IBinaryReader moduleStream, int stop)
    {
      AttrSlotSym slot = AttrSlotSym.ReadFromStream(moduleStream);
      moduleStream.Position = stop;
      mySlots.Add(slot);
    }

    public override void Visit_S_UNAMESPACE(IBinaryReader moduleStream, int stop)
    {
      // The record body is just the zero-terminated namespace string.
      myUsedNamespaces.Add(moduleStream.ReadCString());
      moduleStream.Position = stop;
    }

    public override void Visit_S_MANCONSTANT(IBinaryReader moduleStream, int stop)
    {
      myConstants.Add(PdbConstant.ReadFromStream(moduleStream));
      moduleStream.Position = stop;
    }
  }

  internal class PdbFunctionVisitor : PdbScopeVisitor
  {
    public PdbFunctionVisitor(uint address, ICollection<AttrSlotSym> slots, ICollection<string> usedNamespaces, ICollection<PdbConstant> constants)
      : base(address, slots, usedNamespaces, constants) { }

    public override void Visit_S_OEM(IBinaryReader moduleStream, int stop)
    {
      moduleStream.Position = stop;
    }
  }
}
