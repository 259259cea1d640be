using System;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
  public static class DecimalConstantUtil
  {
    /// <summary>
    /// Writes 4 bytes, treating o as int when it is int and as uint otherwise; the caller has
    /// already checked that o is one of the two.
    /// </summary>
    private static void WriteIntOrUint(BinaryWriter sw, [NotNull] object o)
    {
      if (o is int)
      {
        sw.Write((int)o);
        return;
      }

      sw.Write((uint)o);
    }

    [CanBeNull]
    public static IBlob ExtractDecimalConstantBlob([CanBeNull] IMetadataEntity owner)
    {
      if (owner == null)
      {
        return null;
      }

      // Only the first DecimalConstantAttribute is used.
      var decConstAttr = owner.GetCustomAttributes("System.Runtime.CompilerServices.DecimalConstantAttribute").FirstOrDefault();
      if (decConstAttr == null)
      {
        return null;
      }

      var attributeConstructorArguments = decConstAttr.ConstructorArguments.Select(x => x.Value).ToArray();
      if (attributeConstructorArguments.Length != 5)
      {
        return null;
      }

      // Scale and sign are bytes. The three 32-bit parts must all be int or all be uint, matching
      // the two constructor overloads.
      if (!(attributeConstructorArguments[0] is byte && attributeConstructorArguments[1] is byte))
      {
        return null;
      }

      if (!(attributeConstructorArguments[2] is int && attributeConstructorArguments[3] is int && attributeConstructorArguments[4] is int || attributeConstructorArguments[2] is uint && attributeConstructorArguments[3] is uint && attributeConstructorArguments[4] is uint))
      {
        return null;
      }

      // The layout is 1 + 1 + 4 + 4 + 4 = 14 bytes, which is the length ExtractDecimalConstant
      // requires.
      var stream = new MemoryStream(sizeof(byte) + sizeof(byte) + sizeof(uint) + sizeof(uint) + sizeof(uint));
      var writer = new BinaryWriter(stream);

      // The order is scale, sign, then the three 32-bit parts, matching the offsets 0, 1, 2, 6 and
      // 10 read back in ExtractDecimalConstant.
      writer.Write((byte)attributeConstructorArguments[0]);
      writer.Write((byte)attributeConstructorArguments[1]);
      WriteIntOrUint(writer, attributeConstructorArguments[2]);
      WriteIntOrUint(writer, attributeConstructorArguments[3]);
      WriteIntOrUint(writer, attributeConstructorArguments[4]);
      writer.Flush();
      return new BlobOnReader(new StreamBinaryReader(stream));
    }

    // Decodes value and scale fields of decimal value
    // ECMA335:Partition II, Metadata Defintion And Semantics, Chapter 15.2.3.4
    // Public class System.Decimal
    //   UInt32 flags;
    //   UInt32 hi;
    //  UInt32 lo;
    //  UInt32 mid;
    // The format of the flags field is as follows:
    //   bits 0-15 Unused and must be 0
    //  bits 16-23 Unsigned byte between 0 and 28, indicating the power of 10 to divide the integer value by
    //   bits 24-30 Unused and must be 0
    //   bit 31 Sign bit (0 == positive, 1 == negative)
    public static decimal? ExtractDecimalConstant([CanBeNull] IBlob blob)
    {
      if (blob == null || blob.Length != 14)
      {
        return null;
      }

      byte scale = blob.ReadByte(0);
      byte sign = blob.ReadByte(1);
      var low32 = blob.ReadInt32(2);
      var mid32 = blob.ReadInt32(6);
      var hi32 = blob.ReadInt32(10);
      // Any nonzero sign byte means negative. For example, scale 2 with low 12345 and the other
      // parts 0 gives 123.45.
      return new decimal(hi32, mid32, low32, sign != 0, scale);
    }
  }
}
