/*
 * Static array helpers. They provide element-wise equality and additive hashing, insert, append
 * and remove methods that build new arrays instead of changing their input, segment copies, and
 * uppercase hex encoding and decoding of bytes. There are also two MurmurHash3 32-bit variants
 * over raw memory. MurmurHash3 hashes one buffer, and MurmurHash3_Parts mixes blocks as
 * MurmurHash3 would over the bytes of a first buffer followed by a second, without copying them
 * into one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using JetBrains.Annotations;

namespace JetBrains.Util {
  public static class ArrayUtil {
    // http://en.wikipedia.org/wiki/Jenkins_hash_function
    public static int GetHashCode<T>(T[] array) {
      // The hash starts at 17 and adds each element hash times 23, wrapping in the default
      // unchecked context. Because it is a sum, order is ignored: {1,2} and {2,1} hash the same.
      // Reference-type elements must not be null.
      int hash = 17;

      foreach (var element in array)
        hash += element.GetHashCode() * 23;

      return hash;
    }

    /// <summary>
    /// Compares boxed elements with default object equality.
    /// </summary>
    public static bool Equals(Array array1, Array array2) {
      return Equals(array1, array2, EqualityComparer<object>.Default);
    }

    public static bool Equals(Array array1, Array array2, IEqualityComparer<object> comparer) {
      if (ReferenceEquals(array1, array2))
        return true;

      if (ReferenceEquals(array1, null))
        return false;

      if (ReferenceEquals(array2, null))
        return false;

      if (array1.Length != array2.Length)
        return false;

      // Arrays of different runtime types are unequal even with equal contents, so an int[] never
      // equals an object[].
      if (array1.GetType() != array2.GetType())
        return false;

      for (int i = 0; i < array1.Length; i++) {
        if (!comparer.Equals(array1.GetValue(i), array2.GetValue(i)))
          return false;
      }

      return true;
    }

    public static bool Equals<T>(T[] array1, T[] array2) {
      return Equals(array1, array2, EqualityComparer<T>.Default);
    }

    /// <summary>
    /// Unlike the Array overload, this one does not compare runtime types.
    /// </summary>
    public static bool Equals<T>(T[] array1, T[] array2, IEqualityComparer<T> comparer) {
      if (ReferenceEquals(array1, array2))
        return true;

      if (ReferenceEquals(array1, null))
        return false;

      if (ReferenceEquals(array2, null))
        return false;

      if (array1.Length != array2.Length)
        return false;

      for (int i = 0; i < array1.Length; i++) {
        if (!comparer.Equals(array1[i], array2[i]))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Pairs order-sensitive equality with the order-insensitive sum hash, which stays consistent
    /// because equal arrays always have equal sums.
    /// </summary>
    public class ArrayEqualityComparer<T> : IEqualityComparer<T[]> {
      public bool Equals(T[] x, T[] y) {
        return ArrayUtil.Equals(x, y);
      }

      public int GetHashCode(T[] obj) {
        return ArrayUtil.GetHashCode(obj);
      }
    }

    /// <summary>
    /// Uses the same formula as the array overload, so one array hashes the same through either.
    /// </summary>
    public static int GetHashCode<T>(IEnumerable<T> array) {
      int hash = 17;

      foreach (var element in array)
        hash += element.GetHashCode() * 23;

      return hash;
    }

    // indexOf with user supplied comparer
    public static int IndexOf<T>(this T[] array, T value, IEqualityComparer<T> comparer) {
      // A null array counts as not found. The comparer must not be null.
      if (array == null) return -1;

      for (int i = 0; i < array.Length; i++)
        if (comparer.Equals(array[i], value)) return i;

      return -1;
    }

    public static bool Contains<T>(this T[] array, T value, IEqualityComparer<T> comparer) {
        return IndexOf(array, value, comparer) >= 0;
    }

    [Pure]
    public static T[] Add<T> (T element, T[] array) {
      T[] result = new T[array.Length + 1];
      Array.Copy (array, 0, result, 1, array.Length);
      result[0] = element;
      return result;
    }

    [Pure]
    public static T[] Add<T> (this T[] array, T element) {
      T[] result = new T[array.Length + 1];
      Array.Copy (array, result, array.Length);
      result[array.Length] = element;
      return result;
    }

    [Pure]
    public static T[] InsertAt<T>(this T[] array, T element, int position)
    {
      // Indexes:   0 1
      // Insert @0  ,0,1
      // Insert @1  0,,1
      // Insert @2  0,1,
      var result = new T[array.Length + 1];
      // Valid positions run from 0 to array.Length. Position 0 has no prefix to copy.
      if(position > 0)
        Array.Copy(array, result, position);

      result[position] = element;
      // Position array.Length has no suffix to copy.
      if (position < array.Length)
        Array.Copy(array, position, result, position + 1, array.Length - position);

      return result;
    }

    [Pure]
    public static T[] Add<T> (T[] array1, params T[] array2) {
      T[] result = new T[array1.Length + array2.Length];
      Array.Copy (array1, result, array1.Length);
      Array.Copy (array2, 0, result, array1.Length, array2.Length);
      return result;
    }

    [Pure]
    public static T[] Remove<T> (this T[] array, T element) {
      // Only the first match is removed, using default equality. When nothing matches, the input
      // instance itself is returned.
      int index = Array.IndexOf(array, element);
      if (index < 0) {
        return array;
      }

      return RemoveAt(array, index);
    }

    [Pure]
    public static T[] RemoveAt<T>(this T[] array, int index) {
      // A one-element array returns the shared empty instance whatever index is given.
      if (array.Length == 1)
        return EmptyArray<T>.Instance;

      // For example, [a,b,c] at index 1 copies a, then c, giving [a,c].
      T[] result = new T[array.Length - 1];
      Array.Copy(array, result, index);
      Array.Copy(array, index + 1, result, index, array.Length - index - 1);
      return result;
    }

    [Pure]
    public static TOuter[] Convert<TInner, TOuter>(
      this TInner[] inner,
      Func<TInner, TOuter> converter)
    {
      var outer = new TOuter[inner.Length];
      for (int i = 0; i < inner.Length; ++i)
        outer[i] = converter(inner[i]);
      return outer;
    }

    [Pure]
    public static T[] CopySegment<T>([NotNull] this T[] array, int startIndex, int length)
    {
      if (array == null) throw new ArgumentNullException("array");

      if (length < 0) throw new ArgumentException("length < 0", "startIndex");

      if (startIndex < 0)
        throw new ArgumentException("startIndex < 0", "startIndex");

      // For example, a length-5 array with start 3 and length 3 fails because 6 > 5, while start 5
      // and length 0 gives an empty copy.
      if (startIndex + length > array.Length)
        throw new ArgumentException("startIndex + length > array.Length", "length");

      var retval = new T[length];

      Array.Copy(array, startIndex, retval, 0, length);

      return retval;
    }

    [Pure]
    public static T[] CopySegment<T>([NotNull] this T[] array, int startIndex)
    {
      if (array == null) throw new ArgumentNullException("array");

      // A startIndex beyond the end gives a negative length, which the overload above rejects.
      return CopySegment(array, startIndex, array.Length - startIndex);
    }

    public static void Sort<T>([NotNull] this T[] array, Comparison<T> comparison)
    {
      if (array == null)
        throw new ArgumentNullException("array");

      // Sorts the array in place.
      Array.Sort(array, comparison);
    }

    [NotNull]
    public static unsafe string ToHexString( [NotNull] this byte[] buffer )
    {
      if ( buffer == null )
        throw new ArgumentNullException( "buffer" );
      // An empty buffer returns early because taking &buffer[0] on an empty array would throw.
      if ( buffer.Length == 0 )
        return "";

      var hex = new char [buffer.Length * 2];
      fixed ( byte* pb = &buffer[0] )
      {
        // j moves twice per byte, once in ++j and once in the loop step, so byte i fills chars 2i
        // and 2i+1.
        for ( int i = 0, j = 0 ; i < buffer.Length ; i++, j++ )
        {
          // The high nibble comes first, so 0x1F becomes "1F" and 0xA0 becomes "A0".
          byte b = unchecked( ( byte ) ( ( pb[i] & 0xF0 ) >> 4 ) );
          hex[j] = ( char ) ( b < 10 ? b + '0' : b - 10 + 'A' );

          b = unchecked( ( byte ) ( pb[i] & 0x0F ) );
          hex[++j] = ( char ) ( b < 10 ? b + '0' : b - 10 + 'A' );
        }
      }
      return new string( hex );
    }

    private const int hexcharsPerByte = 2;
    [NotNull]
    public static byte[] FromHexString([NotNull] this string hex)
    {
      if ( hex == null )
        throw new ArgumentNullException( "hex" );
        
      // Surrounding whitespace is ignored, but any inside the string counts as a bad character.
      hex = hex.Trim();

      if ( hex.Length == 0 )
        return EmptyArray<byte>.Instance;
      // A character count of 3 throws here, before any parsing.
      if (hex.Length % hexcharsPerByte != 0)
      {
        var ex = new InvalidOperationException(
          string.Format("The number of characters in a hexadecimal representation of a byte array must be a multiple of {0}.",
            hexcharsPerByte));
        throw ex;
      }

      var retval = new byte[hex.Length / 2];

      for (int i = 0, j = 0; i < retval.Length; ++i)
      {
        var h = hex[j++];
        // Digits map directly, so '7' gives 7. Otherwise the value is counted from 'A', so 'B'
        // gives 11, while lowercase 'b' gives 43 and characters below '0' go negative, and both of
        // those throw.
        int v = h - '0' < 10 ? h - '0' : h - 'A' + 10;
        
        if (v < 0 || v > 15)
          throw new InvalidOperationException(string.Format("Invalid hexadecimal character {0}.", h));

        // Each new byte starts at 0, so the OR just sets the high nibble and the next step adds
        // the low one.
        retval[i] |= (byte) ((v & 0x0F) << 4);

        h = hex[j++];
        v = h - '0' < 10 ? h - '0' : h - 'A' + 10;
        
        if (v < 0 || v > 15)
          throw new InvalidOperationException(string.Format("Invalid hexadecimal character {0}.", h));
        
        retval[i] |= (byte) (v & 0x0F);
      }

      return retval;
    }

    // MurmurHash3 from http://code.google.com/p/smhasher/
    // handles tails of 0 to 3 bytes after the 4-byte blocks.
    // all operations on unsigned values to wrap around instead of throwing exception.
    public static readonly uint MurmurHashSeed = 2968878819;

    /// <summary>
    /// pData must point to nLen readable bytes. Blocks are read as 4-byte uints.
    /// </summary>
    public static unsafe int MurmurHash3( byte* pData, int nLen, uint seed ) {
      byte* data = pData;
      // For example, nLen 7 gives 1 full block and 3 tail bytes.
      var nblocks = nLen >> 2;
      uint h1 = seed;

      const uint c1 = 0xcc9e2d51;
      const uint c2 = 0x1b873593;

      //----------
      // body
      uint* blocks = ( uint* ) ( ( int* ) data + nblocks );

      // blocks points just past the last full block, so indexes -nblocks to -1 visit the blocks
      // from first to last.
      for ( int i = -nblocks ; i != 0 ; i++ ) {
        uint k1 = blocks[i];

        k1 *= c1;
        k1 = _rotl( k1, 15 );
        k1 *= c2;

        h1 ^= k1;
        h1 = _rotl( h1, 13 );
        h1 = h1 * 5u + 0xe6546b54;
      }

      //----------
      // tail
      byte* tail = ( byte* ) ( ( int* ) data + nblocks );
      uint k = 0;

      // The goto chain falls through to lower cases. For example, 3 tail bytes combine as
      // tail[2]<<16 | tail[1]<<8 | tail[0] before mixing.
      switch ( nLen & 3 ) {
        case 3:
          k ^= ( uint ) tail[2] << 16;
          goto case 2;
        case 2:
          k ^= ( uint ) tail[1] << 8;
          goto case 1;
        case 1:
          k ^= tail[0];
          k *= c1;
          k = _rotl( k, 15 );
          k *= c2;
          h1 ^= k;
          break;
      }

      //----------
      // finalization
      h1 ^= ( uint ) nLen;

      h1 = avalanche( h1 );

      return ( int ) h1;
    }

    // Same as MurmurHash3 but for a sequence of values, such as (pData1, pData2)
    public static unsafe int MurmurHash3_Parts( byte* pData1, int nLen1, byte* pData2, int nLen2, uint seed ) {
      // Block boundaries are counted over the virtual concatenation of the two buffers.
      int totalLen = nLen1 + nLen2;
      var totalLen4 = totalLen >> 2;
      // A partial last block counts as one more, so a total of 5 gives totalLen4 1 and nblocks 2.
      var nblocks = ( totalLen & 3 ) != 0 ? totalLen4 + 1 : totalLen4; // total number of uints

      var nblocks1Len = nLen1 >> 2;
      // For example, nLen1 1 gives 0 full blocks but a count of 1, and that one block straddles
      // both buffers.
      var nblocks1Count = ( nLen1 & 3 ) != 0 ? nblocks1Len + 1 : nblocks1Len;

      uint* pBlocks1 = (uint*) pData1;
      // Shifting back by nLen1 makes pBlocks2[i] address concatenated block i, which starts at
      // byte 4i of the whole and so at byte 4i-nLen1 of data2.
      uint* pBlocks2 = unchecked( (uint*) (pData2 - nLen1) );
      uint h1 = seed;

      const uint c1 = 0xcc9e2d51;
      const uint c2 = 0x1b873593;

      //----------
      // body
      for( int i = 0; i < nblocks; i++ )
      {
        uint k1;

        // last block
        if( i == totalLen4 )
        {
          k1 = 0;
          // The number of tail bytes past the last full block.
          int lastBlockLen = totalLen & 3;

          // loop last len, (shift left 16) | (shift left 8) | 1
          // init from last part
          byte* pBack = pData2 + nLen2;
          // Bytes are taken from the end of data2 backwards, so earlier bytes land in lower bits,
          // the same little-endian order as the MurmurHash3 tail.
          for( int j = nLen2 < lastBlockLen ? nLen2 : lastBlockLen; j > 0; j-- )
          {
            k1 <<= 8;
            k1 |= *--pBack;
            lastBlockLen--;
          }

          // check edge ptr, in case of len(data1) != len4
          if( lastBlockLen > 0 )
          {
            // The tail reaches back into data1 when data2 holds fewer bytes than the tail.
            pBack = pData1 + nLen1;
            for( ; lastBlockLen > 0; lastBlockLen-- )
            {
              k1 <<= 8;
              k1 |= *--pBack;
            }
          }
        }
        // from first part
        else if( i < nblocks1Len )
          k1 = pBlocks1[i];
        // from last part
        else if( i >= nblocks1Count )
          k1 =  pBlocks2[i];
        // edge block
        else
        {
          // This block starts in data1 and ends in data2.
          k1 = 0;
          int restBlockLen = 4;
          
          // init from last part
          byte* pBack = (byte*)( pBlocks2 + nblocks1Count ) - 1;
          // Reads this block's bytes in data2 backwards down to data2's start. For example, nLen1
          // 1 and nLen2 4 take data2[2], [1] and [0] here.
          while( pBack >= pData2 )
          {
            k1 <<= 8;
            k1 |= *pBack--;

            restBlockLen--;
          }

          // loop rest from first part
          pBack = pData1 + nLen1;
          // Fills the low bytes from data1's end. In the same example one byte remains, giving
          // d2[2]<<24 | d2[1]<<16 | d2[0]<<8 | d1[0].
          for( ; restBlockLen > 0; restBlockLen -- )
          {
            k1 <<= 8;
            k1 |= *--pBack;
          }
        }

        // This is the same block mixing as the MurmurHash3 body.
        k1 *= c1;
        k1 = _rotl( k1, 15 );
        k1 *= c2;

        h1 ^= k1;

        // Only full blocks rotate and fold h1. The tail block is XORed in alone, as in
        // MurmurHash3's tail step.
        if( i < totalLen4 )
        {
          h1 = _rotl( h1, 13 );
          h1 = h1 * 5 + 0xe6546b54;
        }
      }

      //----------
      // finalization
      h1 ^= (uint) totalLen;

      h1 = avalanche( h1 );

      return (int) h1;
    }

    /// <summary>
    /// The final mix that spreads every input bit over the whole 32-bit result.
    /// </summary>
    private static uint avalanche( uint h ) {
      h ^= h >> 16;
      h *= 0x85ebca6b;
      h ^= h >> 13;
      h *= 0xc2b2ae35;
      h ^= h >> 16;
      return h;
    }

    /// <summary>
    /// Callers pass shifts of 13 and 15, and any count from 1 to 31 gives a true rotation.
    /// </summary>
    private static uint _rotl( uint value, int count ) {
      return ( value << count ) | ( value >> (32 - count) );
    }
  }
}
