using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Access.ILReader
{
  /// <summary>
  /// Locates the table stream and the string, GUID, blob and user-string heaps inside one metadata
  /// blob and reads values out of them by offset or index.
  /// </summary>
  internal class StreamsManager
  {
    private readonly StreamHeader myBlobHeapHdr;
    private readonly StreamHeader myGuidHeapHdr;
    private readonly string myImageMoniker;
    private readonly StreamHeader myStringHeapHdr;
    private readonly TableManager myTables;
    private readonly StreamHeader myUserstringHeapHdr;
    private readonly IBlob myImage;
    private readonly ChunkSparseArray<string> myStringCache;

    public Guid GetGuid(int index)
    {
      if (myGuidHeapHdr == null)
      {
        throw new InvalidOperationException("Can't GetGuid from metadata without guid heap: " + myImageMoniker);
      }
      if (index <= 0)
      {
        throw new ArgumentOutOfRangeException("index", index, "Guid index should be positive in " + myImageMoniker);
      }
      // GUID indexes are 1-based and each entry is 16 bytes, so index 1 reads offset 0 and index 3
      // reads offset 32.
      var offset = (index - 1) * 16;
      if (offset < 0 || offset + 16 > myGuidHeapHdr.Size)
      {
        throw new InvalidOperationException(string.Format("Invalid guid offset ({0}) in {1}", offset, myImageMoniker));
      }
      var bytes = myImage.ReadBytes(myGuidHeapHdr.Offset + offset, 16);
      return new Guid(bytes);
    }

    [NotNull]
    public string GetString(int offset)
    {
      if (myStringHeapHdr == null)
      {
        throw new InvalidOperationException("Can't GetString from metadata without string heap: " + myImageMoniker);
      }

      // An out-of-range offset gives an empty string here, while the other heaps throw on the same
      // input.
      if (offset < 0 || offset >= myStringHeapHdr.Size)
      {
        // return empty string instead of exception
        return "";
      }

      // The cache is read without the lock, so two threads can both miss and decode the same
      // string; both store an equal value, so the race only costs extra work.
      var result = myStringCache[offset];
      if (result == null)
      {
        result = myImage.ReadStringUtf8(myStringHeapHdr.Offset + offset);

        lock (myStringCache)
        {
          myStringCache[offset] = result;
        }
      }

      return result;
    }

    /// <param name="offset">Offset to blob</param>
    [NotNull]
    public IBlob GetBlob(int offset)
    {
      if (myBlobHeapHdr == null)
      {
        throw new InvalidOperationException("Can't GetBlob from metadata without blob heap: " + myImageMoniker);
      }
      if (offset < 0 || offset >= myBlobHeapHdr.Size)
      {
        throw new ArgumentOutOfRangeException("offset", offset, "Invalid blob heap offset in " + myImageMoniker);
      }

      var baseOffset = myBlobHeapHdr.Offset + offset;
      int intLen;
      // The blob length is a compressed integer, and intLen receives how many bytes that prefix
      // took, from 1 to 4.
      var result = (int)myImage.ReadCompressedInteger(baseOffset, out intLen);
      // Rejects a length prefix that reaches the end of the heap, since no data bytes could follow
      // it.
      if (offset + intLen >= myBlobHeapHdr.Size)
      {
        // This indicates that we are reading at the end of a heap, and there is a single-byte length.
        // In this instance, a RVA at the end of the heap combined with extra data at the end of the file that
        // looks like a length byte.
        throw new InvalidOperationException(
          string.Format(
            "Invalid data while reading blob heap. offset({0}) + intLen({1}) >= blobHeapSize({2}) in {3}",
            offset, intLen, myBlobHeapHdr.Size, myImageMoniker));
      }

      // The returned slice starts after the length prefix and is result bytes long.
      return myImage.Slice(baseOffset + intLen, result);
    }

    public TableManager Tables
    {
      get { return myTables; }
    }

    /// <param name="pointer">Offset to userstring</param>
    public string GetUserstring(MetadataToken pointer)
    {
      var offset = (int)pointer.RID;
      if (myUserstringHeapHdr == null)
      {
        throw new InvalidOperationException("Can't GetUserstring from metadata without userstring heap: " + myImageMoniker);
      }
      if (offset < 0 || offset >= myUserstringHeapHdr.Size)
      {
        throw new ArgumentOutOfRangeException("pointer", offset, "Invalid userstring heap offset in " + myImageMoniker);
      }

      // Read blob length
      var baseOffset = myUserstringHeapHdr.Offset + offset;
      int intLen;
      var length = (int)myImage.ReadCompressedInteger(baseOffset, out intLen);

      // Unlike the blob check, this one also counts the data length, so the whole string must fit
      // inside the heap.
      if (length < 0 || offset + length + intLen > myUserstringHeapHdr.Size)
      {
        // This indicates that we are reading at the end of a heap, and there is a single-byte length.
        // In this instance, a nonzero token's RID is a pointer at the end of the heap combined with extra data at the end of
        // the file that looks like a length byte.
        throw new InvalidOperationException(
          string.Format(
            "Invalid data while reading userstring heap. length({0}) < 0 || offset({1}) + length({0}) + intLen({2}) >= userstringHeapSize({3}) in {4}",
            length, offset, intLen, myUserstringHeapHdr.Size, myImageMoniker));
      }

      // A length of 0 or 1 holds no characters once the trailing byte is dropped, so both give an
      // empty string.
      if (length == 0 || length == 1)
      {
        // Old MS compilers created a zero-length user string, with length set to one. No idea why.
        // This is required for bug #13229 (StackOverflowException due to invalid RVA)
        return string.Empty;
      }

      // Skip length
      baseOffset += intLen;

      // The length includes a suffix byte that we ignore
      length--;

      // What remains is UTF-16 code units, two bytes each; a stored length of 9 becomes 8 bytes,
      // which is 4 chars.
      var result = new char[length / 2];
      var from = baseOffset;
      var to = 0;
      for (; from < baseOffset + length; from += 2)
      {
        result[to++] = (char)myImage.ReadUInt16(from);
      }
      return new string(result);
    }

    public StreamsManager(IBlob metadataBlob, string imageMoniker)
    {
      myImage = metadataBlob;
      myImageMoniker = imageMoniker;
      // The stream headers are read from offset 0 of the metadata blob.
      var metadataHeader = new MetadataHeader(myImage.CreateReader(0));
      foreach (var hdr in metadataHeader.StreamHeaders)
      {
        var name = hdr.Name;
        if (name == null) continue;
        switch (name)
        {
          // Both "#~" and "#-" name the table stream, so having either one twice counts as a
          // duplicate.
          case "#~":
          case "#-":
            if (myTables != null)
            {
              throw new MetadataReaderException("Multiple table heaps.");
            }
            myTables = new TableManager(myImage.CreateReader(hdr.Offset), imageMoniker);
            break;
          case "#Strings":
            if (myStringHeapHdr != null)
            {
              throw new MetadataReaderException("Multiple #Strings heaps.");
            }
            myStringHeapHdr = hdr;
            break;
          case "#GUID":
            if (myGuidHeapHdr != null)
            {
              throw new MetadataReaderException("Multiple #GUID heaps.");
            }
            myGuidHeapHdr = hdr;
            break;
          case "#Blob":
            if (myBlobHeapHdr != null)
            {
              throw new MetadataReaderException("Multiple #Blob heaps.");
            }
            myBlobHeapHdr = hdr;
            break;
          case "#US":
            if (myUserstringHeapHdr != null)
            {
              throw new MetadataReaderException("Multiple #US heaps.");
            }
            myUserstringHeapHdr = hdr;
            break;
          default:
            Logger.LogMessage("Strange section {0} in metadata stream from {1}, skipped", name, myImageMoniker);
            break;
        }
      }

      // The cache is sized to the string heap and is created only when that heap exists; GetString
      // throws before touching it when it is missing.
      if (myStringHeapHdr != null)
      {
        myStringCache = new ChunkSparseArray<string>(myStringHeapHdr.Size);
      }
    }
  }
}
