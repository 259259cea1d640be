/*
 * Reads one 8-byte resource directory entry and, through it, the subtree it points to. The high
 * bit of the first word selects a string name or a numeric ID. The high bit of the second word
 * selects a nested ResourceDirectory or a leaf ResourceDataEntry. Names and children are read
 * through reader clones, so the caller's reader ends just past the 8 bytes and can read the next
 * sibling. Dump prints the resulting tree with indentation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public class ResourceDirectoryEntry
  {
    private readonly int myId;

    private readonly string myName;
    private readonly int myOffset;
    private readonly ResourceDirectory myDirectory;
    private readonly ResourceDataEntry myDataEntry;
    private readonly ResourceDirectoryEntryNameType myNameType;

    public ResourceDirectoryEntry(IBinaryReader reader, int baseOffset)
      : this(reader, baseOffset, new HashSet<int>())
    {
    }

    internal ResourceDirectoryEntry(IBinaryReader reader, int baseOffset, ICollection<int> directoryOffsetsInPath)
    {
      uint nameOffset = reader.ReadUInt32();
      uint entryOffset = reader.ReadUInt32();

      // Only the low 31 bits are offsets from baseOffset. For example, 0x80000010 has the flag bit
      // set and gives offset 0x10.
      int nameoff = (int) (nameOffset & 0x7fffffff);
      int entryoffset = (int) (entryOffset & 0x7fffffff);


      // One name of an entry
      if ((nameOffset & 0x80000000) != 0)
      {
        // The name is stored at its own offset as a 16-bit length prefix followed by the Unicode
        // string.
        var readerClone = reader.Clone();
        readerClone.Position = baseOffset + nameoff;
        ushort stringLength = readerClone.ReadUInt16();
        myName = readerClone.ReadStringUnicode(stringLength);
        myNameType = ResourceDirectoryEntryNameType.String;
      }
      else
      {
        myId = nameoff;
        myNameType = ResourceDirectoryEntryNameType.Id;
      }

      myOffset = entryoffset;

      // Now retrieve subresources
      var entryReader = reader.Clone();
      entryReader.Position = baseOffset + myOffset;

      // Subdirectory
      if ((entryOffset & 0x80000000) != 0)
      {
        // An offset stays in the set only while its subtree is being read; the finally removes it.
        // Sibling entries may therefore share a directory, and only a directory that reaches one
        // of its own ancestors throws.
        if (directoryOffsetsInPath.Contains(myOffset))
          throw new BadImageFormatException("Resource directory refers to itself");

        directoryOffsetsInPath.Add(myOffset);
        try
        {
          myDirectory = new ResourceDirectory(entryReader, baseOffset, directoryOffsetsInPath);
        }
        finally
        {
          directoryOffsetsInPath.Remove(myOffset);
        }
      }
      else
      {
        // One data entry for this (name,language) pair
        myDataEntry = new ResourceDataEntry(entryReader, baseOffset);
      }
    }

    public int Id
    {
      get { return myId; }
    }

    public string Name
    {
      get { return myName; }
    }

    public int Offset
    {
      get { return myOffset; }
    }

    public ResourceDirectoryEntryNameType NameType
    {
      get { return myNameType; }
    }

    public ResourceDirectory Directory
    {
      get { return myDirectory; }
    }

    public ResourceDataEntry DataEntry
    {
      get { return myDataEntry; }
    }

    public void Dump(TextWriter result, bool isTopLevel, int indent)
    {
      result.Write(new string(' ', indent*2));
      result.Write((myDirectory != null ? "ResDir " : "ResData "));
      // Top-level IDs are shown as ResourceType values, and deeper levels print the raw number.
      if (NameType == ResourceDirectoryEntryNameType.Id)
        if (isTopLevel)
          result.Write("ID:{0} ", (ResourceType) Id);
        else
          result.Write("ID:{0} ", Id);
      else
        result.Write("Name:{0} ", Name);
      // A data leaf prints its details and stops. A directory prints its header, then each child
      // at indent + 1, two spaces per level.
      if (myDirectory == null)
      {
        myDataEntry.Dump(result);
        result.WriteLine();
        return;
      }
      myDirectory.Dump(result);
      result.WriteLine();
      foreach (var subDir in myDirectory.Entries)
        subDir.Dump(result, false, indent + 1);
    }
  }
}
