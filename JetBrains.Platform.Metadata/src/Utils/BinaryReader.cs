/*
 * Adds higher-level reads to two byte-source interfaces: BinaryBlobExtensions works on IBlob at
 * explicit offsets, and BinaryReaderExtensions works on IBinaryReader at its moving Position. Both
 * decode metadata encodings such as compressed type tokens. The signed-integer, decimal, string
 * and GUID readers build values from primitive reads and leave Position after the bytes they
 * consume. EmptyBlob is a zero-length IBlob singleton whose every read of one or more bytes throws
 * IndexOutOfRangeException.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  public static class BinaryBlobExtensions
  {
    #region methods
    public static bool IsEmpty(this IBlob blob)
    {
      return blob.Length == 0;
    }

    /// <summary>
    /// A count of zero or less returns the shared empty array before any bounds check, so offset -1
    /// with count 0 does not throw. Offset 10 with count 5 on a 12-byte blob throws, because 15
    /// &gt; 12.
    /// </summary>
    public static byte[] ReadBytes(this IBlob blob, int offset, int count)
    {
      if (count <= 0)
        return EmptyArray<byte>.Instance;
      if (offset < 0 || count < 0 || offset + count > blob.Length)
        throw new IndexOutOfRangeException();

      var buffer = new byte[count];
      blob.Read(offset, buffer, 0, count);
      return buffer;
    }

    /// <summary>
    /// On an empty blob this returns the empty array without calling Read.
    /// </summary>
    public static byte[] ToArray(this IBlob blob)
    {
      return blob.ReadBytes(0, blob.Length);
    }

    /// <summary>
    /// Negative arguments throw instead of returning false. Offset 8 with count 4 on a 12-byte blob
    /// is true, because the range ends exactly at 12.
    /// </summary>
    public static bool CanReadBytes(this IBlob blob, int offset, int count)
    {
      if (offset < 0 || count < 0)
        throw new IndexOutOfRangeException();

      return offset + count <= blob.Length;
    }

    /// <summary>
    /// Discards the byte length that the two-argument overload reports.
    /// </summary>
    public static string ReadStringUtf8(this IBlob blob, int offset)
    {
      int bytesLen;
      return blob.ReadStringUtf8(offset, out bytesLen);
    }

    public static sbyte ReadSByte(this IBlob blob, int offset)
    {
      return (sbyte)blob.ReadByte(offset);
    }

    public static byte ReadUInt8(this IBlob blob, int offset)
    {
      return blob.ReadByte(offset);
    }

    /// <summary>
    /// These casts reinterpret the unsigned bits, so 0xFFFF read here gives -1.
    /// </summary>
    public static short ReadInt16(this IBlob blob, int offset)
    {
      return (short)blob.ReadUInt16(offset);
    }

    public static int ReadInt32(this IBlob blob, int offset)
    {
      return (int)blob.ReadUInt32(offset);
    }

    public static long ReadInt64(this IBlob blob, int offset)
    {
      return (long)blob.ReadUInt64(offset);
    }


    public static uint ReadCompressedInteger(this IBlob blob, int offset)
    {
      int size;
      return blob.ReadCompressedInteger(offset, out size);
    }

    /// <summary>
    /// Decodes a TypeDefOrRefOrSpec coded index (ECMA-335 II.23.2.8): the low two bits pick the
    /// table and the rest is the row. For example, 0x49 gives tag 1 and row 18, so the token is
    /// TT_TYPEREF | 18. Tag 3 matches no case and leaves the bare row with no table bits.
    /// </summary>
    public static JetBrains.Metadata.Access.MetadataToken ReadTypeDefOrTypeRefEncoded(this IBlob blob, int offset)
    {
      uint compressed = ReadCompressedInteger(blob, offset);
      uint compressedToken = compressed & 0x0003;
      uint compressedIndex = compressed >> 2;
      switch (compressedToken)
      {
        case 0:
          compressedIndex |= JetBrains.Metadata.Access.MetadataToken.TT_TYPEDEF;
          break;
        case 1:
          compressedIndex |= JetBrains.Metadata.Access.MetadataToken.TT_TYPEREF;
          break;
        case 2:
          compressedIndex |= JetBrains.Metadata.Access.MetadataToken.TT_TYPESPEC;
          break;
      }
      return new JetBrains.Metadata.Access.MetadataToken(compressedIndex);
    }

    #endregion
  }

  public static class BinaryReaderExtensions
  {
    #region methods

    /// <summary>
    /// True only when Position equals Length exactly; a position beyond the end does not count as
    /// the end.
    /// </summary>
    public static bool Eof(this IBinaryReader reader)
    {
      return reader.Position == reader.Length;
    }

    /// <summary>
    /// Rounds Position up to the next multiple of alignment, so 13 with alignment 4 becomes 16, and
    /// an aligned position is left alone. Alignment 0 makes the modulo throw DivideByZeroException.
    /// </summary>
    public static void Align(this IBinaryReader reader, int alignment)
    {
      var position = reader.Position;
      while (position % alignment != 0)
        position++;
      reader.Position = position;
    }

    /// <summary>
    /// Disposing the returned object sets Position back to its value at this call, so a using block
    /// can read ahead and then rewind.
    /// </summary>
    public static IDisposable Mark(this IBinaryReader reader)
    {
      int pos = reader.Position;
      return DataFlow.Disposable.CreateAction(() => { reader.Position = pos; });
    }

    /// <summary>
    /// Reads from the current Position and advances it. A count of zero or less returns the shared
    /// empty array without touching the reader.
    /// </summary>
    public static byte[] ReadBytes(this IBinaryReader reader, int count)
    {
      if (count <= 0)
        return EmptyArray<byte>.Instance;

      var buffer = new byte[count];
      reader.Read(buffer, 0, count);
      return buffer;
    }

    /// <summary>
    /// Compares against the bytes remaining after Position and throws on a negative count.
    /// </summary>
    public static bool CanReadBytes(this IBinaryReader reader, int count)
    {
      if (count < 0)
        throw new IndexOutOfRangeException();

      return reader.Position + count <= reader.Length;
    }

    /// <summary>
    /// Decodes the same way as the IBlob overload, but consumes the compressed integer at the
    /// current Position.
    /// </summary>
    public static JetBrains.Metadata.Access.MetadataToken ReadTypeDefOrTypeRefEncoded(this IBinaryReader reader)
    {
      var compressed = reader.ReadCompressedInteger();
      var compressedToken = compressed & 0x0003;
      var compressedIndex = compressed >> 2;
      switch (compressedToken)
      {
        case 0:
          compressedIndex |= JetBrains.Metadata.Access.MetadataToken.TT_TYPEDEF;
          break;
        case 1:
          compressedIndex |= JetBrains.Metadata.Access.MetadataToken.TT_TYPEREF;
          break;
        case 2:
          compressedIndex |= JetBrains.Metadata.Access.MetadataToken.TT_TYPESPEC;
          break;
      }
      return new JetBrains.Metadata.Access.MetadataToken(compressedIndex);
    }
    
    /// <summary>
    /// Reads a compressed signed integer (ECMA-335 partition II, section 23.2).
    /// The lowest bit of the stored value holds the sign; the remaining bits hold the value,
    /// which is sign-extended according to the encoded length (1, 2 or 4 bytes).
    /// </summary>
    public static int ReadCompressedSignedInteger(this IBinaryReader reader)
    {
      var position = reader.Position;
      var value = reader.ReadCompressedInteger();
      // The encoded length in bytes is taken from how far Position moved, because the sign
      // extension below depends on it.
      var blobLen = reader.Position - position;
      // A low bit of 0 means the value is non-negative; for example 0x06 gives 3.
      if ((value & 0x1) == 0)
        return unchecked((int)value >> 1);
      uint signEx;
      switch (blobLen)
      {
        case 1:
          signEx = 0xffffffc0;
          break;
        case 2:
          signEx = 0xffffe000;
          break;
        case 4:
          signEx = 0xf0000000;
          break;
        default:
          throw new NotSupportedException();
      }
      // The shift drops the sign bit and the mask fills the bits above the encoded width: the
      // one-byte 0x7F gives 0x3F | 0xFFFFFFC0, which is -1.
      return unchecked((int)value >> 1) | unchecked((int)signEx);
    }

    public static decimal ReadDecimal(this IBinaryReader reader)
    {
      var values = new int[4];
      for (var i = 0; i < values.Length; i++)
      {
        values[i] = reader.ReadInt32();
      }
      // Expects the four ints in the order flags, high, low, middle. The sign is the top bit of
      // the flags and the scale is bits 16–23, so flags 0x00020000 with low 12345 reads as 123.45.
      return new decimal(values[2], values[3], values[1], values[0] < 0, unchecked((byte)((values[0] & 0xff0000) >> 16)));
    }

    /// <summary>
    /// BString is a serialization type for length-prefixed UTF8 strings.
    /// The length is read as a 16-bit value, hence strings are limited to 64K length.
    /// </summary>
    public static string ReadBString(this IBinaryReader reader)
    {
      // The prefix counts UTF-8 bytes, not characters. A zero prefix gives an empty string through
      // the empty array that ReadBytes returns.
      var b0 = reader.ReadUInt16();
      var bytes = ReadBytes(reader, b0);
      return System.Text.Encoding.UTF8.GetString(bytes, 0, b0);
    }

    /// <summary>
    /// CString is a serialization type which contains zero terminated UTF8 encoded string.
    /// </summary>
    public static string ReadCString(this IBinaryReader reader)
    {
      return reader.ReadStringUtf8();
    }

    public static Guid ReadGuid(this IBinaryReader reader)
    {
      // C# evaluates arguments left to right, so the 16 bytes are consumed in Guid field order:
      // one 4-byte field, two 2-byte fields, then eight single bytes.
      return new Guid(reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt8(), reader.ReadUInt8(), reader.ReadUInt8(), reader.ReadUInt8(), reader.ReadUInt8(), reader.ReadUInt8(), reader.ReadUInt8(), reader.ReadUInt8());
    }
    
    #endregion
  }

  /// <summary>
  /// The constructor is private, so Instance is the only instance.
  /// </summary>
  public class EmptyBlob : IBlob
	{
		#region construction

		private EmptyBlob()
		{
		}

		#endregion

		#region properties

		public int Length
		{
			get { return 0; }
		}

		public static readonly IBlob Instance = new EmptyBlob();

		#endregion

		#region methods

		/// <summary>
		/// There is nothing to copy, so the same instance is returned.
		/// </summary>
		public IBlob Clone()
		{
			return this;
		}

		/// <summary>
		/// position is not passed on to the reader.
		/// </summary>
		public IBinaryReader CreateReader(int position)
		{
			return new BinaryBlobReader(this);
		}

		/// <summary>
		/// Only the zero-length slice at 0 is accepted and returns this instance; any other range
		/// throws.
		/// </summary>
		public IBlob Slice(int position, int length)
		{
			if (position != 0 || length != 0)
				throw new IndexOutOfRangeException();
			return this;
		}

		#endregion

		#region IBinaryBlob members

		public byte ReadByte(int offset)
		{
			throw new IndexOutOfRangeException();
		}

		public ushort ReadUInt16(int offset)
		{
			throw new IndexOutOfRangeException();
		}

		public uint ReadUInt32(int offset)
		{
			throw new IndexOutOfRangeException();
		}

		public ulong ReadUInt64(int offset)
		{
			throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// A count of zero or less returns without doing anything, so zero-byte reads succeed; any
		/// real read throws.
		/// </summary>
		public void Read(int sourceOffset, byte[] buffer, int bufferOffset, int count)
		{
			if (count <= 0)
				return;
			throw new IndexOutOfRangeException();
		}

		public string ReadStringUtf8(int offset, out int bytesLen)
		{
			throw new IndexOutOfRangeException();
		}

		public uint ReadCompressedInteger(int offset, out int size)
		{
			throw new IndexOutOfRangeException();
		}

		public string ReadUtf8Constant(int offset, out int len)
		{
			throw new IndexOutOfRangeException();
		}

		#endregion
	}
}
