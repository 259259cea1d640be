/*
 * Pairs a stream's byte size with the block numbers holding its data; Blocks returns the array
 * that was passed in.
 */
namespace JetBrains.Metadata.Utils.Pdb
{
  public struct PdbStream
  {
    private readonly uint[] myBlocks;
    private readonly uint mySize;

    public PdbStream(uint size, uint[] blocks)
    {
      mySize = size;
      myBlocks = blocks;
    }

    public uint Size
    {
      get { return mySize; }
    }

    public uint[] Blocks
    {
      get { return myBlocks; }
    }
  }
}
