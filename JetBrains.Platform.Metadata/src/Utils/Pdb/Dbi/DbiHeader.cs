/*
 * Reads the fixed header at the start of the DBI stream: 20 values, 64 bytes in all, read strictly
 * in input order and exposed as read-only properties. DbiStreamInfo uses the section sizes stored
 * here to walk or skip each section after the header. Those sizes are GpModSectionSize,
 * SectionContributionSize, SectionMapSize, FileInfoSize, TsMapSize, EcInfoSize and DbgHdrSize.
 */
namespace JetBrains.Metadata.Utils.Pdb.Dbi
{
  public class DbiHeader
  {
    /// <summary>
    /// Fields are listed alphabetically; the constructor alone fixes their order in the input.
    /// </summary>
    private readonly int myAge;
    private readonly int myDbgHdrSize;
    private readonly int myEcInfoSize;
    private readonly int myFileInfoSize;
    private readonly ushort myFlags;
    private readonly int myGpModSectionSize;
    private readonly short myGsSymStream;
    private readonly ushort myMachine;
    private readonly int myMfcIndex;
    private readonly ushort myPdbVer;
    private readonly ushort myPdbVer2;
    private readonly short myPsSymStream;
    private readonly int myReserved;
    private readonly int mySectionContributionSize;
    private readonly int mySectionMapSize;
    private readonly int mySig;
    private readonly short mySymRecStream;
    private readonly int myTsMapSize;
    private readonly int myVer;
    private readonly ushort myVers;

    public DbiHeader(IBinaryReader reader)
    {
      // The layout is three 32-bit values (12 bytes), then six 16-bit values alternating signed
      // and unsigned (12 bytes). After those come eight 32-bit values (32 bytes), two 16-bit
      // values (4 bytes) and a final 32-bit value (4 bytes).
      mySig = reader.ReadInt32();
      myVer = reader.ReadInt32();
      myAge = reader.ReadInt32();
      myGsSymStream = reader.ReadInt16();
      myVers = reader.ReadUInt16();
      myPsSymStream = reader.ReadInt16();
      myPdbVer = reader.ReadUInt16();
      mySymRecStream = reader.ReadInt16();
      myPdbVer2 = reader.ReadUInt16();
      // DbiStreamInfo takes the sections in the order module records, section contribution,
      // section map, file info, ts map, ec info, DbgHdr. That order differs from the order of
      // these size fields, and MfcIndex, read among them, is not used as a section size.
      myGpModSectionSize = reader.ReadInt32();
      mySectionContributionSize = reader.ReadInt32();
      mySectionMapSize = reader.ReadInt32();
      myFileInfoSize = reader.ReadInt32();
      myTsMapSize = reader.ReadInt32();
      myMfcIndex = reader.ReadInt32();
      myDbgHdrSize = reader.ReadInt32();
      myEcInfoSize = reader.ReadInt32();
      myFlags = reader.ReadUInt16();
      myMachine = reader.ReadUInt16();
      // DbiStreamInfo counts GpModSectionSize from the reader position reached after this last
      // read.
      myReserved = reader.ReadInt32();
    }

    public int Age
    {
      get { return myAge; }
    }

    public int DbgHdrSize
    {
      get { return myDbgHdrSize; }
    }

    public int EcInfoSize
    {
      get { return myEcInfoSize; }
    }

    public int FileInfoSize
    {
      get { return myFileInfoSize; }
    }

    public ushort Flags
    {
      get { return myFlags; }
    }

    public int GpModSectionSize
    {
      get { return myGpModSectionSize; }
    }

    public short GsSymStream
    {
      get { return myGsSymStream; }
    }

    public ushort Machine
    {
      get { return myMachine; }
    }

    public int MfcIndex
    {
      get { return myMfcIndex; }
    }

    public ushort PdbVer2
    {
      get { return myPdbVer2; }
    }

    public short PsSymStream
    {
      get { return myPsSymStream; }
    }

    public int Reserved
    {
      get { return myReserved; }
    }

    public int SectionContributionSize
    {
      get { return mySectionContributionSize; }
    }

    public int SectionMapSize
    {
      get { return mySectionMapSize; }
    }

    public int Sig
    {
      get { return mySig; }
    }

    public short SymRecStream
    {
      get { return mySymRecStream; }
    }

    public int TsMapSize
    {
      get { return myTsMapSize; }
    }

    public int Ver
    {
      get { return myVer; }
    }

    public ushort Vers
    {
      get { return myVers; }
    }

    public ushort PdbVer
    {
      get { return myPdbVer; }
    }
  }
}
