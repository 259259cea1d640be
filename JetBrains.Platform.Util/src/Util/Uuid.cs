/*
 * Derives a deterministic, name-based version-5 GUID from a namespace GUID and a string. SHA-1 is
 * run over the namespace bytes with their first three fields in network order, followed by the
 * string's UTF-16 little-endian bytes. The first 16 hash bytes become the GUID.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JetBrains.Util {
  public static class Uuid {
    public static Guid NewUuid(Guid namespaceGuid, string value) {
      byte[] namespaceBytes = namespaceGuid.ToByteArray();

      int i = BitConverter.ToInt32(namespaceBytes, 0);
      short j = BitConverter.ToInt16(namespaceBytes, 4);
      short k = BitConverter.ToInt16(namespaceBytes, 6);

      // Guid.ToByteArray writes the first three fields little-endian; on little-endian hosts these
      // swaps put them in big-endian order before hashing.
      i = IPAddress.HostToNetworkOrder(i);
      j = IPAddress.HostToNetworkOrder(j);
      k = IPAddress.HostToNetworkOrder(k);

      byte[] shaValueBytes = Encoding.Unicode.GetBytes(value);
      byte[] shaSourceBytes = new byte[namespaceBytes.Length + shaValueBytes.Length];

      Buffer.BlockCopy(BitConverter.GetBytes(i), 0, shaSourceBytes, 0, 4);
      Buffer.BlockCopy(BitConverter.GetBytes(j), 0, shaSourceBytes, 4, 2);
      Buffer.BlockCopy(BitConverter.GetBytes(k), 0, shaSourceBytes, 6, 2);
      Buffer.BlockCopy(namespaceBytes, 8, shaSourceBytes, 8, 8);
      Buffer.BlockCopy(shaValueBytes, 0, shaSourceBytes, 16, shaValueBytes.Length);

      byte[] shaResultBytes;
      using (var sha = SHA1.Create()) {
        shaResultBytes = sha.ComputeHash(shaSourceBytes);
      }

      i = BitConverter.ToInt32(shaResultBytes, 0);
      j = BitConverter.ToInt16(shaResultBytes, 4);
      k = BitConverter.ToInt16(shaResultBytes, 6);

      // The swaps are reversed so that the Guid constructor, which reads these fields
      // little-endian, reproduces the hash bytes in their original order.
      i = IPAddress.NetworkToHostOrder(i);
      j = IPAddress.NetworkToHostOrder(j);
      k = IPAddress.NetworkToHostOrder(k);

      // Sets the version nibble to 5 and the top variant bits to binary 10. For example, k=0x1234
      // becomes 0x5234, and a byte 0xFF becomes 0xBF.
      k = (short) ((k & 0x0FFF) | (5 << 12));
      shaResultBytes[8] &= 0x3F;
      shaResultBytes[8] |= 0x80;

      var guidBytes = new byte[16];
      // Hash bytes 16–19 of the 20-byte SHA-1 result are dropped, and bytes 0–7 are then
      // overwritten by the swapped fields.
      Buffer.BlockCopy(shaResultBytes, 0, guidBytes, 0, 16);
      Buffer.BlockCopy(BitConverter.GetBytes(i), 0, guidBytes, 0, 4);
      Buffer.BlockCopy(BitConverter.GetBytes(j), 0, guidBytes, 4, 2);
      Buffer.BlockCopy(BitConverter.GetBytes(k), 0, guidBytes, 6, 2);

      return new Guid(guidBytes);
    }
  }
}
