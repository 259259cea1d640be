/*
 * Reads a resource data entry as three consecutive 32-bit integers (data offset, size, codepage)
 * and can return a separate reader positioned at that data.
 */
using System.IO;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public class ResourceDataEntry
  {
    private readonly int myBaseOffset;
    private readonly int myOffsetToData;
    private readonly int mySize;
    private readonly int myCodepage;

    public ResourceDataEntry(IBinaryReader reader, int baseOffset)
    {
      myBaseOffset = baseOffset;
      myOffsetToData = reader.ReadInt32();
      mySize = reader.ReadInt32();
      myCodepage = reader.ReadInt32();
    }

    /// <summary>
    /// Positions the reader that peFile.Reader.Clone returns, not peFile.Reader itself, at the
    /// value RvaToVa gives for the stored offset; Size tells the caller how many bytes belong to
    /// the entry.
    /// </summary>
    public IBinaryReader GetData(PEFile peFile)
    {
      IBinaryReader reader = peFile.Reader.Clone();
      reader.Position = (int)peFile.RvaToVa((uint)myOffsetToData);
      return reader;
    }

    public int OffsetToData
    {
      get { return myOffsetToData; }
    }

    public int Size
    {
      get { return mySize; }
    }

    public int Codepage
    {
      get { return myCodepage; }
    }

    public void Dump(TextWriter result)
    {
      result.Write("Offset:{0} Size:{1} Codepage:{2}", OffsetToData, Size, Codepage);
    }
  }
}
