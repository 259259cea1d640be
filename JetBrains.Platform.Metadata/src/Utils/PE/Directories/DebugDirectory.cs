using JetBrains.Util;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  /// <summary>
  /// Debug directory. The structure holds zero, one or more DebugDirectory.Entry objects.
  /// </summary>
  public class DebugDirectory : PEDirectoryBase
  {
    /// <summary>
    /// Debug table entries.
    /// </summary>
    private Entry[] myEntries = null;

    /// <summary>
    /// Null until Read has run.
    /// </summary>
    public Entry[] Entries
    {
      get { return myEntries; }
    }

    /// <summary>
    /// Reads the debug directory.
    /// </summary>
    /// <param name="rdr">Reader positioned at the debug directory start.</param>
    /// <param name="size">Size of the debug directory table</param>
    public override void Read(IBinaryReader rdr, int size)
    {
      // Calculate number of entries
      var entries = size/Entry.ENTRY_SIZE;
      // Integer division drops trailing bytes: a size of 60 gives 2 entries of 28 bytes, and the
      // last 4 bytes are ignored. A size of 0 gives an empty array.
      var arr = new Entry[entries];
      for (var i = 0; i < entries; i++)
        arr[i] = new Entry(rdr);
      myEntries = arr;
    }

    /// <summary>
    /// Single entry in the debug table.
    /// </summary>
    public struct Entry
    {
      /// <summary>
      /// 28 bytes: six 4-byte fields and two 2-byte fields, matching the reads in the constructor.
      /// Change both together.
      /// </summary>
      public const int ENTRY_SIZE = (sizeof (int) +
                                     sizeof (int) +
                                     sizeof (short) +
                                     sizeof (short) +
                                     sizeof (int) +
                                     sizeof (int) +
                                     sizeof (int) +
                                     sizeof (int)
        );


      private readonly uint myCharacteristics;
      private readonly DebugType myType;
      private readonly uint myRawDataAddr;
      private readonly uint mySize;
      private readonly IBinaryReader myRdr;
      private readonly uint myRawDataPtr;
      private readonly uint myTimeStamp;
      private readonly ushort myVersionMajor;
      private readonly ushort myVersionMinor;

      /// <summary>
      /// Reads one entry from the debug table.
      /// </summary>
      /// <param name="rdr">Reader positioned at the entry start.</param>
      public Entry(IBinaryReader rdr)
      {
        myCharacteristics = rdr.ReadUInt32();
        myTimeStamp = rdr.ReadUInt32();
        myVersionMajor = rdr.ReadUInt16();
        myVersionMinor = rdr.ReadUInt16();
        myType = (DebugType) rdr.ReadUInt32();
        mySize = rdr.ReadUInt32();
        myRawDataAddr = rdr.ReadUInt32();
        myRawDataPtr = rdr.ReadUInt32();
        // The shared reader is kept so GetEntry can seek to the raw data later, so it must still
        // be usable then.
        myRdr = rdr;
      }

      public uint Characteristics
      {
        get { return myCharacteristics; }
      }

      public uint TimeDateStamp
      {
        get { return myTimeStamp; }
      }

      public ushort MajorVersion
      {
        get { return myVersionMajor; }
      }

      public ushort MinorVersion
      {
        get { return myVersionMinor; }
      }

      public DebugType

        Type
      {
        get { return myType; }
      }

      public uint SizeOfData
      {
        get { return mySize; }
      }

      public uint AddressOfRawData
      {
        get { return myRawDataAddr; }
      }

      public uint PointerToRawData
      {
        get { return myRawDataPtr; }
      }

      /// <summary>
      /// Reads the debug info linked from this record.
      /// </summary>
      /// <returns>Debug info object.</returns>
      public DebugInfo GetEntry()
      {
        // The mark is disposed on exit, so the caller's reader position is unaffected by this
        // lookup.
        using (myRdr.Mark())
        {
          myRdr.Position = (int) myRawDataPtr;
          var sig = myRdr.ReadUInt32();
          DebugInfo retVal = null;

          // The signature is only peeked and the position rewound, because both DebugInfo
          // constructors read the signature themselves.
          myRdr.Position = (int) myRawDataPtr;
          // Returns null for non-Codeview entries and for unrecognized signatures.
          if (myType == DebugType.Codeview)
          {
            if (sig == 0x3031424e) // "NB10"
            {
              retVal = new DebugInfo2(myRdr);
            }
            else if (sig == 0x53445352) // "RSDS"
            {
              retVal = new DebugInfo7(myRdr);
            }
          }
          return retVal;
        }
      }
    }
  }
}
