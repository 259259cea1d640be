/*
 * Reads signature and offset, skips four bytes, and reads a PDB name only when the signature is 1.
 */
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public sealed class MiscDebugInfo : DebugInfo
  {
    public MiscDebugInfo(IBinaryReader stm)
    {
      mySignature = stm.ReadUInt32();
      myOffset = stm.ReadInt32();
      stm.ReadBytes(1);
      stm.ReadBytes(3);
      myAge = 0;
      if (mySignature == 1)
        myPdbFile = ReadNullTerminatedString(stm);
    }
  }
}
