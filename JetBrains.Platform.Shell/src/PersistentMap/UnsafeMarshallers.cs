/*
 * Turns values into raw bytes for the LevelDB-backed maps and back. Each marshaller reports the
 * byte count a value needs, writes it into a caller-provided buffer, and reads it from a byte
 * span. Fixed-size marshallers always report the same length, and the collection marshaller uses
 * that length to pack elements without per-element length prefixes. Compare orders byte spans the
 * same way as an unsigned byte-by-byte comparison of keys, which is why one int marshaller encodes
 * so that byte order matches numeric order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Memory;

namespace JetBrains.Application.PersistentMap
{
  /// <summary>
  /// Base for encodings whose length is the same for every value; GetMarshalledSize simply returns
  /// FixedSize.
  /// </summary>
  public abstract class UnsafeFixedSizeMarshaler<T> : IUnsafeMarshaller<T>
  {
    #region IUnsafeMarshaller<T> Members

    public abstract int FixedSize { get; }

    public int GetMarshalledSize(T arg)
    {
      return FixedSize;
    }

    public abstract unsafe int Marshal(T arg, byte* buffer, int maxlen);

    public abstract unsafe T Unmarshal(byte* serializedData, int len);

    #endregion
  }

  public static class UnsafeMarshallers
  {
    public static readonly IUnsafeMarshaller<int> LexicographicalIntMarshaller = new UnsafeLexicographicalIntMarshaller();
    public static readonly UnsafeFixedSizeMarshaler<int> IntMarshaller = new UnsafeIntMarshaller();
    public static readonly IUnsafeMarshaller<uint> UIntMarshaller = new UnsafeUIntMarshaller();
    public static readonly IUnsafeMarshaller<long> LongMarshaller = new UnsafeLongMarshaller();
    public static readonly IUnsafeMarshaller<string> UnicodeStringMarshaller = new UnsafeUnicodeStringMarshaller();

    /// <summary>
    /// Builds a set marshaller whose elements are read back into a JetHashSet sized by the stored
    /// count; null elements are dropped while reading.
    /// </summary>
    public static IUnsafeMarshaller<JetHashSet<T>> NullFilteredCollectionMarshaller<T>(IUnsafeMarshaller<T> elemMarshaller)
      where T : class
    {
      return new UnsafeFilteredCollectionMarshaller<T, JetHashSet<T>>(elemMarshaller, a => new JetHashSet<T>(a, null), NotNullPredicate);
    }

    public static bool NotNullPredicate<T>(T x) where T : class
    {
      return x != null;
    }
    
    /// <summary>
    /// An estimate of three bytes per char plus five, e.g. "abc" gives 14 and null gives 4; it is a
    /// separate calculation from UnsafeUnicodeStringMarshaller.GetMarshalledSize.
    /// </summary>
    public static int MarshalledLengthInBytes(this string s)
    {
      if (s == null) return 4;
      return s.Length*3 + 5;
    }

    /// <summary>
    /// Unsigned lexicographic comparison: the first differing byte decides, and if one span is a
    /// prefix of the other the shorter one sorts first, e.g. {1,2} against {1,2,0} returns -1.
    /// </summary>
    public static unsafe int Compare(byte* bytes1, int size1, byte* bytes2, int size2)
    {
      if (size1 < 0) throw new ArgumentException("size1 < 0");
      if (size2 < 0) throw new ArgumentException("size2 < 0");
      var i = 0;
      for(; i < Math.Min(size1, size2); i++)
      {
        if (bytes1[i] < bytes2[i]) return -1;
        if (bytes1[i] > bytes2[i]) return 1;
      }
      if (size1>i) return 1;
      if (size2>i) return -1;
      return 0;
    }
  }

  #region Marshallers for primitive types

  public sealed class UnsafeLexicographicalIntMarshaller : UnsafeFixedSizeMarshaler<int>
  {
    public override int FixedSize
    {
      get { return sizeof (Int32); }
    }

    // Big-endian with the sign bit flipped, so the bytes compare as the numbers do.
    public override unsafe int Marshal(int arg, byte* buffer, int maxlen)
    {
      // Example: -1 becomes 0x7FFFFFFF, written as 7F FF FF FF, and 0 becomes 0x80000000, written
      // as 80 00 00 00, so -1 sorts before 0 under Compare.
      uint u = unchecked((uint) arg ^ 0x80000000u);
      buffer[0] = (byte) (u >> 24);
      buffer[1] = (byte) (u >> 16);
      buffer[2] = (byte) (u >> 8);
      buffer[3] = (byte) u;
      return sizeof (int);
    }

    public override unsafe int Unmarshal(byte* serializedData, int len)
    {
      uint u = ((uint) serializedData[0] << 24) | ((uint) serializedData[1] << 16) | ((uint) serializedData[2] << 8) | serializedData[3];
      return unchecked((int) (u ^ 0x80000000u));
    }
  }

  /// <summary>
  /// Writes the int in the machine's native byte order, so the stored bytes do not follow numeric
  /// order under Compare; maxlen is not checked, so the buffer must hold four bytes.
  /// </summary>
  public sealed class UnsafeIntMarshaller : UnsafeFixedSizeMarshaler<int>
  {
    public override int FixedSize
    {
      get { return sizeof (Int32); }
    }

    public override unsafe int Marshal(int arg, byte* buffer, int maxlen)
    {
      *((int*) buffer) = arg;
      return sizeof (int);
    }

    public override unsafe int Unmarshal(byte* serializedData, int len)
    {
      return *(int*) serializedData;
    }
  }

  public sealed class UnsafeUIntMarshaller : UnsafeFixedSizeMarshaler<uint>
  {
    public override int FixedSize
    {
      get { return sizeof (UInt32); }
    }

    public override unsafe int Marshal(uint arg, byte* buffer, int maxlen)
    {
      *((int*) buffer) = (int) arg;
      return sizeof (uint);
    }

    public override unsafe uint Unmarshal(byte* serializedData, int len)
    {
      return *(uint*) serializedData;
    }
  }

  public sealed class UnsafeLongMarshaller : UnsafeNonfixedSizeMarshaler<long>
  {
    /// <summary>
    /// Always eight bytes, written in native byte order by Marshal.
    /// </summary>
    public override int GetMarshalledSize(long arg)
    {
      return sizeof (Int64);
    }

    public override unsafe int Marshal(long arg, byte* buffer, int maxlen)
    {
      *((long*) buffer) = arg;
      return sizeof (long);
    }

    public override unsafe long Unmarshal(byte* serializedData, int len)
    {
      return *(long*) serializedData;
    }
  }

  #endregion

  #region Collection marshallers

  /// <summary>
  /// The layout is a 4-byte element count followed by the elements. Fixed-size elements are packed
  /// back to back, and variable-size ones each get a 4-byte length prefix.
  /// </summary>
  public sealed class UnsafeFilteredCollectionMarshaller<T, TCol> : UnsafeNonfixedSizeMarshaler<TCol>
    where TCol : ICollection<T>
  {
    private readonly IUnsafeMarshaller<T> myElemMarshaller;
    private readonly Predicate<T> myFilter;
    private readonly Func<int, TCol> myEmptyCollectionCreator;

    public UnsafeFilteredCollectionMarshaller([NotNull] IUnsafeMarshaller<T> elemMarshaller,
      [NotNull] Func<int, TCol> emptyCollectionCreator, [CanBeNull] Predicate<T> filter = null)
    {
      myElemMarshaller = elemMarshaller;
      myFilter = filter ?? new Predicate<T>(TruePredicate);
      myEmptyCollectionCreator = emptyCollectionCreator;
    }

    private static bool TruePredicate<T1>(T1 x)
    {
      return true;
    }

    public override int GetMarshalledSize(TCol arg)
    {
      var elemFixedSize = myElemMarshaller.FixedSize;
      // Example: three ints take 4 + 3*4 = 16 bytes; the strings "ab" and "" take 4 + (4+4) +
      // (4+1) = 17 bytes.
      if (elemFixedSize > 0)
        return 4 + arg.Count * elemFixedSize;
      var size = 4;
      foreach (var elem in arg)
        size += 4 + myElemMarshaller.GetMarshalledSize(elem);
      return size;
    }

    public override unsafe int Marshal(TCol arg, byte* buffer, int maxlen)
    {
      *(int*) buffer = arg.Count;
      var offset = 4;
      var elemFixedSize = myElemMarshaller.FixedSize;
      foreach (var elem in arg)
      {
        if (elemFixedSize > 0)
          offset += myElemMarshaller.Marshal(elem, buffer + offset, maxlen - offset);
        else
        {
          // The element is written after a 4-byte gap, then its actual length is stored in that
          // gap, so the reader knows where the next element starts.
          var elemLen = myElemMarshaller.Marshal(elem, buffer + offset + 4, maxlen - offset - 4);
          *(int*) (buffer + offset) = elemLen;
          offset += 4 + elemLen;
        }
      }
      return offset;
    }

    public override unsafe TCol Unmarshal(byte* serializedData, int len)
    {
      // An empty span yields a new empty collection instead of reading a count.
      if (len == 0) return myEmptyCollectionCreator(1);
      // The count is used only as a capacity hint; both read loops stop at len, not after count
      // elements.
      var count = *(int*) serializedData;
      var collection = myEmptyCollectionCreator(count);
      var offset = 4;
      T elem;
      var elemFixedSize = myElemMarshaller.FixedSize;
      if (elemFixedSize > 0)
        while (offset < len)
        {
          // Elements that fail the filter are skipped but still consumed, so the offset stays
          // aligned with the next element.
          if (myFilter((elem = myElemMarshaller.Unmarshal(serializedData + offset, elemFixedSize))))
            collection.Add(elem);
          offset += elemFixedSize;
        }
      else
        while (offset < len)
        {
          var elemLen = *(int*)(serializedData + offset); 
          offset += 4;
          if (myFilter((elem = myElemMarshaller.Unmarshal(serializedData + offset, elemLen))))
            collection.Add(elem);
          offset += elemLen;
        }
      return collection;
    }
  }

  #endregion

  #region Decorators

  /// <summary>
  /// Adapts a marshaller for TSrc to TDst by converting each value before marshalling and after
  /// unmarshalling; the fixed size is the inner marshaller's.
  /// </summary>
  public class UnsafeDelegatedMarshaller<TDst, TSrc> : IUnsafeMarshaller<TDst>
  {
    private readonly IUnsafeMarshaller<TSrc> myMarshaller;
    private readonly Func<TDst, TSrc> myTranformMarshall;
    private readonly Func<TSrc, TDst> myTranformUnmarshall;

    public UnsafeDelegatedMarshaller([NotNull] IUnsafeMarshaller<TSrc> marshaller,
      [NotNull] Func<TDst, TSrc> tranformMarshall, [NotNull] Func<TSrc, TDst> tranformUnmarshall)
    {
      myMarshaller = marshaller;
      myTranformMarshall = tranformMarshall;
      myTranformUnmarshall = tranformUnmarshall;
    }

    #region IUnsafeMarshaller<TDst> Members

    public int FixedSize
    {
      get { return myMarshaller.FixedSize; }
    }

    public int GetMarshalledSize(TDst arg)
    {
      return myMarshaller.GetMarshalledSize(myTranformMarshall(arg));
    }

    public unsafe int Marshal(TDst arg, byte* buffer, int maxlen)
    {
      return myMarshaller.Marshal(myTranformMarshall(arg), buffer, maxlen);
    }

    public unsafe TDst Unmarshal(byte* serializedData, int len)
    {
      return myTranformUnmarshall(myMarshaller.Unmarshal(serializedData, len));
    }

    #endregion
  }

  #endregion

  #region String marshaller

  public sealed class UnsafeUnicodeStringMarshaller : UnsafeNonfixedSizeMarshaler<string>
  {
    #region IUnsafeMarshaller<string> Members

    /// <summary>
    /// The length doubles as a marker: null takes 0 bytes, the empty string takes 1 byte, and any
    /// other string takes two bytes per UTF-16 char, e.g. "hi" takes 4.
    /// </summary>
    public override int GetMarshalledSize(string s)
    {
      if (s == null) return 0;
      return s.Length > 0 ? s.Length * sizeof (short) : 1;
    }

    public override unsafe int Marshal(string arg, byte* buffer, int len)
    {
      // For a length of 0 or 1 nothing is copied, because the length itself carries null or empty.
      // The third argument must be the byte count from GetMarshalledSize, since that is how many
      // bytes are copied and returned.
      if (!(len <= 1))
        fixed (char* str = arg)
          MemoryUtil.CopyMemory((byte*) str, buffer, len);
      return len;
    }

    public override unsafe string Unmarshal(byte* serializedData, int len)
    {
      switch (len)
      {
        case 1: return string.Empty;
        case 0: return null;
        // Any other length is read as len/2 UTF-16 chars, matching the two bytes per char written
        // above.
        default: return new string((char*) serializedData, 0, len/sizeof (char));
      }
    }

    #endregion
  }

  #endregion

  /// <summary>
  /// Base for encodings written through a Stream: subclasses implement the two protected methods,
  /// and this class wraps the raw buffer in an UnmanagedMemoryStream.
  /// </summary>
  public abstract class UnsafeStreamBasedMarshaller<T> : UnsafeNonfixedSizeMarshaler<T>
  {
    #region IUnsafeMarshaller<T> Members

    public abstract override int GetMarshalledSize(T arg);

    public override unsafe int Marshal(T arg, byte* buffer, int maxlen)
    {
      // A zero-length buffer writes nothing, and on reading a zero length gives default(T).
      if (maxlen == 0) return 0;
      var pos = new UnmanagedMemoryStream(buffer, maxlen, maxlen, FileAccess.Write);
      Marshal(pos, arg);
      // The stream position after writing is the number of bytes actually used, which can be less
      // than maxlen.
      return (int) pos.Position;
    }

    public override unsafe T Unmarshal(byte* serializedData, int len)
    {
      if (len == 0) return default(T);
      var reader = new UnmanagedMemoryStream(serializedData, len, len, FileAccess.Read);
      return Unmarshal(reader);
    }

    #endregion

    protected abstract void Marshal(Stream s, T arg);
    protected abstract T Unmarshal(Stream s);
  }
}
