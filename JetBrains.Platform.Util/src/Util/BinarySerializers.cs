/*
 * Reads and writes length-prefixed binary layouts: an Int32 count followed by that many items,
 * with strings in BinaryWriter's own length-prefixed encoding. Each Write method has a Read
 * counterpart that must consume the fields in exactly the same order, so changing one side
 * requires changing the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util {
  public static class BinarySerializers {

    /// <summary>
    /// Pairs with WriteByteArray, reading an Int32 length followed by that many raw bytes.
    /// </summary>
    public static byte[] ReadByteArray(BinaryReader reader) {
      int length = reader.ReadInt32();
      byte[] result = new byte[length];
      // A single Read may return fewer bytes than asked even before the end of the stream, so
      // reads repeat until the array is full; EndOfStreamException is thrown only when the stream
      // ends first. A negative length fails earlier when allocating the array.
      int offset = 0;
      while(offset < length) {
        int count = reader.Read(result, offset, length - offset);
        if(count <= 0)
          throw new EndOfStreamException();
        offset += count;
      }
      return result;
    }

    public static void WriteByteArray(BinaryWriter writer, byte[] array) {
      writer.Write(array.Length);
      writer.Write(array, 0, array.Length);
    }

    public static Dictionary<string, string> ReadStringDictionary(this BinaryReader reader) {
      int numItems = reader.ReadInt32();
      // A negative count makes the Dictionary constructor throw ArgumentOutOfRangeException;
      // duplicate keys in the stream overwrite each other, so the last value wins.
      Dictionary<string, string> result = new Dictionary<string, string>(numItems);

      for(int i = 0; i < numItems; i++) {
        string key = reader.ReadString();
        string value = reader.ReadString();
        result[key] = value;
      }
      return result;
    }

    /// <summary>
    /// Per key, it writes the key string, an Int32 value count, then the values.
    /// ReadStringOneToList treats the leading map.Count as the number of key entries that follow,
    /// so it must equal the number of pairs this foreach yields.
    /// </summary>
    public static void WriteStringOneToList(BinaryWriter writer, CompactOneToListMap<string, string> map) {
      writer.Write(map.Count);
      foreach(var kvp in map) {
        writer.Write(kvp.Key);
        var values = kvp.Value;
        writer.Write(values.Count);
        foreach(string value in values) {
          writer.Write(value);
        }
      }
    }

    /// <summary>
    /// A key written with zero values never reaches AddValue, so it does not appear in the result.
    /// </summary>
    public static CompactOneToListMap<string, string> ReadStringOneToList(BinaryReader reader) {
      var result = new CompactOneToListMap<string, string>(null);

      int countItems = reader.ReadInt32();
      for(int i = 0; i < countItems; i++) {
        string key = reader.ReadString();
        int countItemValues = reader.ReadInt32();
        for(int j = 0; j < countItemValues; j++) {
          string value = reader.ReadString();
          result.AddValue(key, value);
        }
      }
      return result;
    }

    public static void WriteStringDictionary(this BinaryWriter writer, IDictionary<string, string> dict) {
      writer.Write(dict.Count);
      foreach(var pair in dict) {
        writer.Write(pair.Key);
        writer.Write(pair.Value);
      }
    }

    public static void WriteStringCollection(this BinaryWriter writer, ICollection<string> strings) {
      writer.Write(strings.Count);
      foreach(var key in strings) {
        writer.Write(key);
      }
    }

    public static string[] ReadStringCollection(this BinaryReader reader) {
      int count = reader.ReadInt32();
      // A negative count fails here with OverflowException when the array is allocated.
      var result = new string[count];
      for(int i = 0; i < count; i++) {
        result[i] = reader.ReadString();
      }
      return result;
    }
  }
}
