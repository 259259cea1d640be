/*
 * Reads the older CodeView record in this order: signature, offset, a 32-bit timestamp, age, then
 * a null-terminated ASCII PDB name.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  /// <summary>
  /// Debug information of the first type, i.e. CODEVIEW_INFO.
  /// </summary>
  public sealed class DebugInfo2 : DebugInfo
  {
    private readonly uint myTimestamp;

    public DebugInfo2(IBinaryReader stm)
    {
      mySignature = stm.ReadUInt32();
      myOffset = stm.ReadInt32();
      myTimestamp = stm.ReadUInt32();
      myAge = stm.ReadUInt32();
      myPdbFile = ReadNullTerminatedString(stm);
    }

    public DateTime Timestamp
    {
      // Counts seconds from 1970-01-01. For example, a stored 86400 gives 1970-01-02 00:00:00.
      get { return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(myTimestamp); }
    }
  }
}
