/*
 * Reads the newer CodeView record: signature, a 16-byte GUID stamp, age and a null-terminated
 * ASCII PDB name. Offset is fixed at 0.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  /// <summary>
  /// Debug information of the second type, i.e. CODEVIEW_INFO.
  /// </summary>
  public sealed class DebugInfo7 : DebugInfo
  {
    private readonly Guid myStamp;

    public DebugInfo7(IBinaryReader stm)
    {
      mySignature = stm.ReadUInt32();
      myOffset = 0;
      myStamp = new Guid(stm.ReadBytes(16));
      myAge = stm.ReadUInt32();
      myPdbFile = ReadNullTerminatedString(stm);
    }

    public Guid Stamp
    {
      get { return myStamp; }
    }
  }
}
