/*
 * Holds eleven 16-bit values from the debug header of a DBI stream, either read in sequence from a
 * binary reader or passed in directly. The values are only stored and exposed through read-only
 * properties. DbiStreamInfo builds one only when the DBI header reports a nonzero DbgHdrSize.
 */
namespace JetBrains.Metadata.Utils.Pdb
{
  public class DbiDbgHdr
  {
    private readonly ushort mySnException;
    private readonly ushort mySnFPO;
    private readonly ushort mySnFixup;
    private readonly ushort mySnNewFPO;
    private readonly ushort mySnOmapFromSrc;
    private readonly ushort mySnOmapToSrc;
    private readonly ushort mySnPdata;
    private readonly ushort mySnSectionHdr;
    private readonly ushort mySnSectionHdrOrig;
    private readonly ushort mySnTokenRidMap;
    private readonly ushort mySnXdata;

    /// <summary>
    /// The read order is the on-disk layout, 22 bytes in total. Fields are declared alphabetically,
    /// so keep this sequence rather than the declaration order when editing.
    /// </summary>
    public DbiDbgHdr(IBinaryReader reader)
    {
      mySnFPO = reader.ReadUInt16();
      mySnException = reader.ReadUInt16();
      mySnFixup = reader.ReadUInt16();
      mySnOmapToSrc = reader.ReadUInt16();
      mySnOmapFromSrc = reader.ReadUInt16();
      mySnSectionHdr = reader.ReadUInt16();
      mySnTokenRidMap = reader.ReadUInt16();
      mySnXdata = reader.ReadUInt16();
      mySnPdata = reader.ReadUInt16();
      mySnNewFPO = reader.ReadUInt16();
      mySnSectionHdrOrig = reader.ReadUInt16();
    }

    /// <summary>
    /// Takes the values in the same order the reading constructor reads them.
    /// </summary>
    public DbiDbgHdr(ushort snFPO, ushort snException, ushort snFixup, ushort snOmapToSrc, ushort snOmapFromSrc,
                     ushort snSectionHdr, ushort snTokenRidMap, ushort snXdata, ushort snPdata, ushort snNewFPO,
                     ushort snSectionHdrOrig)
    {
      mySnFPO = snFPO;
      mySnException = snException;
      mySnFixup = snFixup;
      mySnOmapToSrc = snOmapToSrc;
      mySnOmapFromSrc = snOmapFromSrc;
      mySnSectionHdr = snSectionHdr;
      mySnTokenRidMap = snTokenRidMap;
      mySnXdata = snXdata;
      mySnPdata = snPdata;
      mySnNewFPO = snNewFPO;
      mySnSectionHdrOrig = snSectionHdrOrig;
    }

    public ushort SnException
    {
      get { return mySnException; }
    }

    public ushort SnFPO
    {
      get { return mySnFPO; }
    }

    public ushort SnFixup
    {
      get { return mySnFixup; }
    }

    public ushort SnNewFPO
    {
      get { return mySnNewFPO; }
    }

    public ushort SnOmapFromSrc
    {
      get { return mySnOmapFromSrc; }
    }

    public ushort SnOmapToSrc
    {
      get { return mySnOmapToSrc; }
    }

    public ushort SnPdata
    {
      get { return mySnPdata; }
    }

    public ushort SnSectionHdr
    {
      get { return mySnSectionHdr; }
    }

    public ushort SnSectionHdrOrig
    {
      get { return mySnSectionHdrOrig; }
    }

    public ushort SnTokenRidMap
    {
      get { return mySnTokenRidMap; }
    }

    public ushort SnXdata
    {
      get { return mySnXdata; }
    }
  }
}
