/*
 * Converts a ConciseBitArray to and from raw memory as a run of 32-bit ints, for storage in a
 * persistent map.
 */
using System;
using JetBrains.Util.dataStructures;

namespace JetBrains.Application.PersistentMap
{
  // The stored form: the capacity, then that many words of the array (see GetMarshalledSize).
  public partial class ConciseBitArrayMarshaller
  {
    public override unsafe int Marshal(ConciseBitArray arg, byte* buffer, int maxlen)
    {
      int size = GetMarshalledSize(arg);
      // Fails before writing anything when the buffer cannot hold the whole array.
      if (size > maxlen)
        throw new ArgumentOutOfRangeException("maxlen", maxlen, "The buffer is too small for the bit array.");
      int capacity = arg.Capacity;
      int* words = (int*) buffer;
      words[0] = capacity;
      int* array = arg.Ptr;
      // For capacity 3, words[0] gets 3 and words[1] to words[3] get the array's three ints.
      for (int i = 0; i < capacity; i++)
        words[i + 1] = array[i];
      return size;
    }

    public override unsafe ConciseBitArray Unmarshal(byte* serializedData, int len)
    {
      // Fewer than four bytes cannot hold the capacity word, so the result is an empty array.
      if (len < 4)
        return ConciseBitArray.CreateEmpty();
      int* words = (int*) serializedData;
      return ConciseBitArray.CreateFromExisting(words[0], words + 1);
    }
  }
}
