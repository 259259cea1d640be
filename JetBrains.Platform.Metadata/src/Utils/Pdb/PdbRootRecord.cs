/*
 * Reads a fixed record of version, timestamp and age as 32-bit values plus a 16-byte GUID, then
 * consumes one more 32-bit word it does not keep; PdbFile reads it from the start of stream 1.
 */
using System;
using System.IO;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbRootRecord
  {
    private readonly Guid mySymId;
    private readonly UInt32 myTimeStamp;
    private readonly UInt32 myVersion;
    private readonly UInt32 myAge;

    public PdbRootRecord(BinaryReader rdr)
    {
      myVersion = rdr.ReadUInt32();
      myTimeStamp = rdr.ReadUInt32();
      myAge = rdr.ReadUInt32();
      mySymId = new Guid(rdr.ReadBytes(16));
      rdr.ReadUInt32();
    }

    public UInt32 Version
    {
      get { return myVersion; }
    }

    public UInt32 TimeDateStamp
    {
      get { return myTimeStamp; }
    }

    public Guid SymId
    {
      get { return mySymId; }
    }

    public UInt32 Age
    {
      get { return myAge; }
    }
  }
}
