/*
 * Reads and writes integers in a variable-length big-endian format of one, two or four bytes,
 * where the top bits of the first byte give the length: 0 for one byte holding 7 bits, 10 for two
 * bytes holding 14 bits, 11 for four bytes holding 29 bits. Signed values use the same unsigned
 * form with the sign in bit 0, so ReadCompressedInt32 calls ReadCompressedUInt32 and then
 * sign-extends by the number of bytes it consumed.
 */
using System;
using System.IO;

namespace JetBrains.Util
{
  public static class BinaryStreamEx
  {
    public static uint ReadCompressedUInt32(this BinaryReader reader)
    {
      byte b1 = reader.ReadByte();
      // A first byte of 255 is also taken as a complete one-byte value.
      if (b1 == 255 || ((int) b1 & 128) == 0)
        return (uint) b1;
      uint value;
      if (((int) b1 & 192) == 128)
      {
        // The low six bits of the first byte followed by the second byte, e.g. 0x81 0x2C gives
        // 300.
        value = (uint) (((int) b1 & 63) << 8) | (uint) reader.ReadByte();
      }
      else
      {
        uint b2 = (uint) reader.ReadByte();
        uint b3 = (uint) reader.ReadByte();
        uint b4 = (uint) reader.ReadByte();
        value = (uint) (((int) b1 & 31) << 24) | b2 << 16 | b3 << 8 | b4;
      }
      return value;
    }

    public static void WriteCompressedUInt32(this BinaryWriter writer, uint value)
    {
      if (value <= 127U)
      {
        writer.Write((byte) value);
      }
      else
      {
        if (value <= 16383U)
        {
          writer.Write((byte) ((value & 65280U) >> 8 | 128U));
          writer.Write((byte) ((int) value & (int) byte.MaxValue));
          return;
        }
        // Values above 2^29-1 don't fit in the 29 bits of the four-byte form.
        if (value > 536870911U)
          throw new NotSupportedException();
        writer.Write((byte) ((value & 4278190080U) >> 24 | 192U));
        writer.Write((byte) ((value & 16711680U) >> 16));
        writer.Write((byte) ((value & 65280U) >> 8));
        writer.Write((byte) ((int) value & (int) byte.MaxValue));
      }
    }

    public static void WriteCompressedInt32(this BinaryWriter writer, int value)
    {
      // Negative values use ~value as magnitude, so -64 has magnitude 63 and still fits in one
      // byte.
      uint magnitude = value >= 0 ? (uint) value : (uint) ~value;
      if (magnitude <= 63U)
      {
        // Shifts the low two's-complement bits up by one and puts the sign in bit 0; for -3 this
        // gives (61<<1)|1 = 123.
        byte encoded = (byte) ((value & 63) << 1);
        if (value < 0)
          encoded |= (byte) 1;
        writer.Write(encoded);
      }
      else if (magnitude <= 8191U)
      {
        uint encoded = (uint) ((value & 8191) << 1);
        if (value < 0)
          encoded |= 1U;
        writer.Write((byte) ((encoded & 65280U) >> 8 | 128U));
        writer.Write((byte) ((int) encoded & (int) byte.MaxValue));
      }
      else
      {
        if (magnitude > 268435455U)
          throw new NotSupportedException();
        uint encoded = (uint) ((value & 268435455) << 1);
        if (value < 0)
          encoded |= 1U;
        writer.Write((byte) ((encoded & 4278190080U) >> 24 | 192U));
        writer.Write((byte) ((encoded & 16711680U) >> 16));
        writer.Write((byte) ((encoded & 65280U) >> 8));
        writer.Write((byte) ((int) encoded & (int) byte.MaxValue));
      }
    }

    public static int ReadCompressedInt32(this BinaryReader reader)
    {
      Stream baseStream = reader.BaseStream;
      // The stream must support Position, since the sign extension depends on how many bytes were
      // read.
      long startPosition = baseStream.Position;
      uint payload = reader.ReadCompressedUInt32();
      long endPosition = baseStream.Position;
      if (((int) payload & 1) == 0)
        return (int) (payload >> 1);
      uint signBits;
      // Each length sets every bit above its payload width of 6, 13 or 28 bits; one byte 123 gives
      // 61 | 0xFFFFFFC0 = -3.
      switch ((int) (endPosition - startPosition))
      {
        case 1:
          signBits = 4294967232U;
          break;
        case 2:
          signBits = 4294959104U;
          break;
        case 4:
          signBits = 4026531840U;
          break;
        default:
          throw new NotSupportedException();
      }
      return (int) (payload >> 1) | (int) signBits;
    }
  }
}
