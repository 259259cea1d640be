/*
 * Reads the fixed container header in order: a 32-byte ASCII signature, then six 32-bit values.
 * They give the block size, first page, page count, table-of-contents size, a word that is kept
 * but not exposed, and the block that holds the table of contents' block list. That makes 56
 * bytes, matching HeaderSize.
 */
using System;
using System.IO;
using System.Text;

namespace JetBrains.Metadata.Utils.Pdb
{
  public struct PdbHeader
  {
    public const int HeaderSize = 56;
    private readonly uint myBlockSize;
    private readonly uint myNumPages;
    private readonly string mySignature;
    private readonly uint myStartPage;
    private readonly uint myTocPage;
    private readonly uint myTocSize;
    private uint myUnknown2;

    internal PdbHeader(BinaryReader reader)
    {
      mySignature = new ASCIIEncoding().GetString(reader.ReadBytes(32));
      myBlockSize = reader.ReadUInt32();
      myStartPage = reader.ReadUInt32();
      myNumPages = reader.ReadUInt32();
      myTocSize = reader.ReadUInt32();
      myUnknown2 = reader.ReadUInt32();
      myTocPage = reader.ReadUInt32();
    }

    public string Signature
    {
      get { return mySignature; }
    }

    public UInt32 BlockSize
    {
      get { return myBlockSize; }
    }

    public UInt32 NumPages
    {
      get { return myNumPages; }
    }

    public UInt32 TocSize
    {
      get { return myTocSize; }
    }

    public UInt32 TocBlocksPage
    {
      get { return myTocPage; }
    }

    public UInt32 FirstPage
    {
      get { return myStartPage; }
    }
  }
}
