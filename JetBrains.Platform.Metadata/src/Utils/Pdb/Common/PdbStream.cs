/*
 * Immutable holders for stream layout: PdbStream pairs a byte size with the ordered block numbers
 * that hold its data, and PdbStreamInfo reads an eight-byte record but keeps only its first word.
 */
using System;
using System.IO;

namespace JetBrains.Metadata.Utils.Pdb.Common
{
  public struct PdbStream
  {
    private readonly UInt32[] myBlocks;
    private readonly UInt32 mySize;

    public PdbStream(UInt32 size, UInt32[] blocks)
    {
      mySize = size;
      myBlocks = blocks;
    }

    public UInt32 Size
    {
      get { return mySize; }
    }

    public UInt32[] Blocks
    {
      get { return myBlocks; }
    }
  }

  public struct PdbStreamInfo
  {
    private readonly uint mySize;

    public PdbStreamInfo(BinaryReader reader)
    {
      mySize = reader.ReadUInt32();
      reader.ReadUInt32();
    }

    public uint Size
    {
      get { return mySize; }
    }
  }
}
