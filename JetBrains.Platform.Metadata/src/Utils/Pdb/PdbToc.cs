/*
 * Parses the table of contents: a stream count, then every stream size, then each stream's block
 * numbers in the same order. The block lists are laid out back to back, so they must be read in
 * size order. Counts are checked against the reader length divided by four, since each entry is a
 * 32-bit word.
 */
using System;
using System.IO;
using JetBrains.Metadata.Utils.Pdb.Common;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbToc
  {
    private readonly PdbStream[] myStreams;

    internal PdbToc(BinaryReader reader, uint blockSize)
    {
      var numStreams = reader.ReadInt32();
      if (numStreams < 0 || numStreams > reader.BaseStream.Length/4)
      {
        throw new PdbException("Invalid number of streams in table of contents");
      }
      var streamSizes = new uint[numStreams];
      for (var i = 0; i < numStreams; i++)
      {
        streamSizes[i] = reader.ReadUInt32();
      }
      var streams = new PdbStream[numStreams];
      for (var i = 0; i < numStreams; i++)
      {
        streams[i] = LoadPDBStreamBlocks(reader, streamSizes[i], blockSize);
      }
      myStreams = streams;
    }

    public PdbStream[] Streams
    {
      get { return myStreams; }
    }

    private static PdbStream LoadPDBStreamBlocks(BinaryReader reader, uint streamSize, uint blockSize)
    {
      // A size of 0 or uint.MaxValue gives an empty stream, and neither consumes any block numbers
      // from the reader.
      if (streamSize == 0 || streamSize == (uint.MaxValue))
      {
        return new PdbStream(0, EmptyArray<UInt32>.Instance);
      }

      if (blockSize == 0)
      {
        throw new PdbException("Invalid block size in table of contents");
      }
      var blockCount = ((long) streamSize + blockSize - 1)/blockSize;
      if (blockCount > reader.BaseStream.Length/4)
      {
        throw new PdbException("Invalid number of blocks in table of contents");
      }
      var numBlocks = (int) blockCount;
      var blocks = new UInt32[numBlocks];
      for (var i = 0; i < numBlocks; ++i)
      {
        blocks[i] = reader.ReadUInt32();
      }
      return new PdbStream(streamSize, blocks);
    }
  }
}
