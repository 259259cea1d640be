/*
 * Builds a 32-bit hash incrementally in a single int, with a shift-and-xor mix. Each typed Put
 * method splits its value into bytes, low byte first, and feeds them through PutByte, so the
 * result depends on the order of the Put calls. Finish applies a last scrambling step.
 * CommutativeMix combines hashes independently of their order. The read and write methods store
 * each value as four little-endian bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ReSharper.Psi.Dependencies {
  [StructLayout(LayoutKind.Auto)]
  public struct Hash {
    /// <summary>
    /// Put methods mutate the struct in place, and calling them on this readonly field only changes
    /// a copy, so ZERO stays 0.
    /// </summary>
    public static readonly Hash ZERO = new Hash();

    /// <summary>
    /// Defaults to 0, so new Hash() equals ZERO.
    /// </summary>
    private int myValue;

    public Hash(int value) {
      myValue = value;
    }

    public int Value {
      get { return myValue; }
    }

    /// <summary>
    /// Starting from 0, PutByte(0) gives 0+0+123=123, then 123+(123&lt;&lt;10)=126075, then xors in
    /// 126075&gt;&gt;6=1969.
    /// </summary>
    public void PutByte(byte b) {
      myValue += b + 123;
      myValue += myValue << 10;
      myValue ^= myValue >> 6;
    }

    public void PutChar(char c) {
      PutByte((byte) c);
      PutByte((byte) (c >> 8));
    }
    
    /// <summary>
    /// The length goes in first, so putting "ab" then "c" differs from putting "a" then "bc". A
    /// null string throws.
    /// </summary>
    public void PutString(string s) {
      PutInt(s.Length);
      foreach (char c in s)
        PutChar(c);
    }

    /// <summary>
    /// The four bytes go in low to high, so every bit of the int affects the hash.
    /// </summary>
    public void PutInt(int i) {
      PutByte((byte) i);
      PutByte((byte) (i >> 8));
      PutByte((byte) (i >> 16));
      PutByte((byte) (i >> 24));
    }

    public void PutBool(bool b) {
      PutByte(b ? (byte) 1 : (byte) 0);
    }

    public void PutHash(Hash hash) {
      PutInt(hash.myValue);
    }

    /// <summary>
    /// Meant to follow the last Put; CommutativeMix calls it once after all inputs.
    /// </summary>
    public void Finish() {
      myValue += myValue << 3;
      myValue ^= myValue >> 11;
      myValue += myValue << 15;
    }

    public override int GetHashCode() {
      return myValue;
    }

    /// <summary>
    /// Throws on any boxed comparison, including default equality in collections, so values must be
    /// compared with == or !=.
    /// </summary>
    public override bool Equals(object obj) {
      throw new InvalidOperationException("Use of boxed value.");
    }

    public override String ToString() {
      return myValue.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Plain wrapping addition, so it is order-independent, and the - operator undoes it.
    /// </summary>
    public static Hash operator +(Hash hash1, Hash hash2) {
      return new Hash(hash1.myValue + hash2.myValue);
    }

    public static Hash operator -(Hash hash1, Hash hash2) {
      return new Hash(hash1.myValue - hash2.myValue);
    }

    public static bool operator ==(Hash hash1, Hash hash2) {
      return hash1.myValue == hash2.myValue;
    }

    public static bool operator !=(Hash hash1, Hash hash2) {
      return hash1.myValue != hash2.myValue;
    }
    
    /// <summary>
    /// An empty collection gives ZERO, and a single element is returned as is, without Finish.
    /// Otherwise the values are sorted before mixing, so {5,3} and {3,5} both mix as 3,5 and give
    /// the same result.
    /// </summary>
    public static Hash CommutativeMix(ICollection<Hash> values) {
      if (values.IsEmpty())
        return ZERO;
      if (values.IsSingle())
        return values.First();

      var values1 = values.ToList();
      values1.Sort(HashComparer.INSTANCE);

      var hash = new Hash();
      foreach (Hash value in values1)
        hash.PutHash(value);
      hash.Finish();

      return hash;
    }

    private class HashComparer : IComparer<Hash> {
      public static readonly HashComparer INSTANCE = new HashComparer();

      private HashComparer() {
      }

      public int Compare(Hash x, Hash y) {
        return x.myValue.CompareTo(y.myValue);
      }
    }
    
    [Pure]
    public void WriteTo(BinaryWriter writer) {
      writer.Write(myValue);
    }

    public static Hash ReadFrom(BinaryReader reader) {
      return new Hash(reader.ReadInt32());
    }

    /// <summary>
    /// A count, then four little-endian bytes per hash in one buffer, the same per-element layout
    /// that WriteTo produces.
    /// </summary>
    public static void WriteArray(Hash[] hashes, BinaryWriter writer) {
      writer.Write(hashes.Length);
      var bytes = new byte[hashes.Length*4];
      int i = 0;
      int j = 0;
      for (; i < hashes.Length; i++) {
        int value = hashes[i].myValue;
        bytes[j++] = (byte) value;
        bytes[j++] = (byte) (value >> 8);
        bytes[j++] = (byte) (value >> 16);
        bytes[j++] = (byte) (value >> 24);
      }
      writer.Write(bytes);
    }

    public static Hash[] ReadArray(BinaryReader reader) {
      int size = reader.ReadInt32();
      var bytes = reader.ReadBytes(size * 4);
      var result = new Hash[size];
      int j = 0;
      for (int i = 0; i < result.Length; i++) {
        byte b0 = bytes[j++];
        byte b1 = bytes[j++];
        byte b2 = bytes[j++];
        byte b3 = bytes[j++];
        // Reassembles the little-endian int; when b3 is 128 or more, the shift sets the sign bit,
        // which restores negative values.
        result[i].myValue = b0 + (b1 << 8) + (b2 << 16) + (b3 << 24);
      }
      return result;
    }
  }
}
