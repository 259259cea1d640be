/*
 * Parses one PE resource directory table: a fixed header followed by its entries, each of which
 * may recursively hold another directory. It works together with ResourceDirectoryEntry, and the
 * two pass a shared set of directory offsets down the recursion. Dump prints only the header.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public class ResourceDirectory
  {
    private readonly int myCharacteristics;
    private readonly ResourceDirectoryEntry[] myEntries;
    private readonly int myMajorVersion;
    private readonly int myMinorVersion;
    private readonly int myNumberOfIdEntries;
    private readonly int myNumberOfNamedEntries;
    private readonly int myTimestamp;

    public ResourceDirectory(IBinaryReader reader, int baseOffset)
      : this(reader, baseOffset, new HashSet<int>())
    {
    }

    /// <summary>
    /// Fields are read in the on-disk header order, so the reader must be positioned at the start
    /// of the table. baseOffset is the start of the resource section, and every entry offset is
    /// relative to it. directoryOffsetsInPath holds the directories on the current recursion path.
    /// </summary>
    internal ResourceDirectory(IBinaryReader reader, int baseOffset, ICollection<int> directoryOffsetsInPath)
    {
      myCharacteristics = reader.ReadInt32();
      myTimestamp = reader.ReadInt32();
      myMajorVersion = reader.ReadUInt16();
      myMinorVersion = reader.ReadUInt16();
      myNumberOfNamedEntries = reader.ReadUInt16();
      myNumberOfIdEntries = reader.ReadUInt16();
      // Named and ID entries are read back to back into one array in file order. Both counts are
      // 16-bit, so a table holds at most 2 × 65535 entries.
      int entries = myNumberOfNamedEntries + myNumberOfIdEntries;
      myEntries = new ResourceDirectoryEntry[entries];
      for (int i = 0; i < entries; i++)
        myEntries[i] = new ResourceDirectoryEntry(reader, baseOffset, directoryOffsetsInPath);
    }

    public int Characteristics
    {
      get { return myCharacteristics; }
    }

    public int Timestamp
    {
      get { return myTimestamp; }
    }

    public int MajorVersion
    {
      get { return myMajorVersion; }
    }

    public int MinorVersion
    {
      get { return myMinorVersion; }
    }

    public int NumberOfNamedEntries
    {
      get { return myNumberOfNamedEntries; }
    }

    public int NumberOfIdEntries
    {
      get { return myNumberOfIdEntries; }
    }

    public ResourceDirectoryEntry[] Entries
    {
      get { return myEntries; }
    }

    /// <summary>
    /// Writes a single line with no trailing newline; ResourceDirectoryEntry.Dump adds the line
    /// break.
    /// </summary>
    public void Dump(TextWriter result)
    {
      result.Write("Char:{0} Stamp:{1} Ver:{2}.{3} Named:{4} Ids:{5}",
                   Characteristics, Timestamp, MajorVersion, MinorVersion, NumberOfNamedEntries, NumberOfIdEntries);
    }
  }
}
