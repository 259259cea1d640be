/*
 * Builds a scope from a ProcSym32, using its offset, length and end as the scope bounds.
 */
using JetBrains.Metadata.Utils.Pdb.CvStruct;

namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  internal class Proc32Scope : PdbScopeBase
  {
    internal Proc32Scope(uint funcOffset, ProcSym32 block, IBinaryReader stream) : base(funcOffset, block.Off, block.Len, block.End, stream) { }
  }
}
