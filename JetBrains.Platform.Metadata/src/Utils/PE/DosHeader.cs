/*
 * Reads the 64-byte MZ header from a reader positioned at its first byte and keeps every field for
 * later inspection. The constructor reads, in this fixed order, fourteen 16-bit fields, four
 * reserved words, two more 16-bit fields, ten reserved words and finally the 32-bit LfaNew. The
 * values are stored exactly as read, and the properties simply return them.
 */
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils.PE
{
  /// <summary>
  /// DosHeader object represents MZ format header. This header is present
  /// in almost all PE files; all files except old 16-bit OS files and 
  /// WinCE kernel files must contain this header.
  /// </summary>
  public sealed class DosHeader
  {
    /// <summary>
    /// The value a valid header carries in Magic, its first 16-bit field.
    /// </summary>
    public const ushort SIGNATURE = 0x5A4D;
    private readonly ushort myCblp;
    private readonly ushort myCp;
    private readonly ushort myCparHdr;
    private readonly ushort myCrlc;
    private readonly ushort myCs;
    private readonly ushort myCSum;
    private readonly ushort myIp;
    private readonly uint myLfaNew;
    private readonly ushort myLfaRlc;
    private readonly ushort myMagic;
    private readonly ushort myMaxAlloc;
    private readonly ushort myMinAlloc;
    private readonly ushort myOemId;
    private readonly ushort myOemInfo;
    private readonly ushort myOvNo;
    private readonly ushort[] myRes;
    private readonly ushort[] myRes2;
    private readonly ushort mySp;
    private readonly ushort mySs;

    /// <summary>
    /// Initializes a new instance of <see cref="DosHeader"/> class.
    /// </summary>
    /// <param name="reader">Reader positioned at the DOS header start.</param>
    public DosHeader([NotNull] IBinaryReader reader)
    {
      // Each of these reads advances the reader by two bytes. The order must match the header
      // layout exactly, because one misplaced read would shift every later field, including
      // LfaNew.
      myMagic = reader.ReadUInt16();
      myCblp = reader.ReadUInt16();
      myCp = reader.ReadUInt16();
      myCrlc = reader.ReadUInt16();
      myCparHdr = reader.ReadUInt16();
      myMinAlloc = reader.ReadUInt16();
      myMaxAlloc = reader.ReadUInt16();
      mySs = reader.ReadUInt16();
      mySp = reader.ReadUInt16();
      myCSum = reader.ReadUInt16();
      myIp = reader.ReadUInt16();
      myCs = reader.ReadUInt16();
      myLfaRlc = reader.ReadUInt16();
      myOvNo = reader.ReadUInt16();
      // These four reserved words occupy bytes 28 to 35, right after the fourteen leading 16-bit
      // fields.
      myRes = new ushort[4];
      for (var i = 0; i < 4; i++)
        myRes[i] = reader.ReadUInt16();
      myOemId = reader.ReadUInt16();
      myOemInfo = reader.ReadUInt16();
      // These ten reserved words occupy bytes 40 to 59, after OemId and OemInfo.
      myRes2 = new ushort[10];
      for (var i = 0; i < 10; i++)
        myRes2[i] = reader.ReadUInt16();
      // LfaNew occupies bytes 60 to 63 and is the only 32-bit field. After this read the reader
      // sits 64 bytes past its starting point.
      myLfaNew = reader.ReadUInt32();
    }

    public ushort Magic
    {
      get { return myMagic; }
    }

    public ushort Cblp
    {
      get { return myCblp; }
    }

    public ushort Cp
    {
      get { return myCp; }
    }

    public ushort Crlc
    {
      get { return myCrlc; }
    }

    public ushort CparHdr
    {
      get { return myCparHdr; }
    }

    public ushort MinAlloc
    {
      get { return myMinAlloc; }
    }

    public ushort MaxAlloc
    {
      get { return myMaxAlloc; }
    }

    public ushort Ss
    {
      get { return mySs; }
    }

    public ushort Sp
    {
      get { return mySp; }
    }

    public ushort CSum
    {
      get { return myCSum; }
    }

    public ushort Ip
    {
      get { return myIp; }
    }

    public ushort Cs
    {
      get { return myCs; }
    }

    public ushort LfaRlc
    {
      get { return myLfaRlc; }
    }

    public ushort OvNo
    {
      get { return myOvNo; }
    }

    public ushort[] Res
    {
      get { return myRes; }
    }

    public ushort OemId
    {
      get { return myOemId; }
    }

    public ushort OemInfo
    {
      get { return myOemInfo; }
    }

    public ushort[] Res2
    {
      get { return myRes2; }
    }

    public uint LfaNew
    {
      get { return myLfaNew; }
    }
  }
}
