/*
 * Compares two keys by marshalling each into a fresh byte array and comparing the bytes, so the
 * in-memory order matches the database's order.
 */
using System.Collections.Generic;

namespace JetBrains.Application.PersistentMap
{
  internal partial class InMemoryPersistentSortedMap<TKey, TValue>
  {
    // Keys are ordered as the database orders them: by their marshalled bytes.
    private partial class MarshallerBasedComparator
    {
      public unsafe int Compare(TKey x, TKey y)
      {
        int sizeX = myMarshaller.GetMarshalledSize(x), sizeY = myMarshaller.GetMarshalledSize(y);
        byte[] bufferX = new byte[sizeX], bufferY = new byte[sizeY];
        fixed (byte* px = bufferX)
        fixed (byte* py = bufferY)
        {
          // A key whose marshalled size is zero is not marshalled and compares as zero bytes.
          int lenX = sizeX == 0 ? 0 : myMarshaller.Marshal(x, px, sizeX);
          int lenY = sizeY == 0 ? 0 : myMarshaller.Marshal(y, py, sizeY);
          return UnsafeMarshallers.Compare(px, lenX, py, lenY);
        }
      }
    }
  }
}
