/*
 * Round-trips string dictionaries and CompactOneToListMap instances through BinarySerializers over
 * an in-memory stream. Each Verify helper dumps the input to text, writes it with the matching
 * Write method and rewinds the stream. It then reads the data back with the matching Read method,
 * dumps the result and compares the two texts. The tests therefore pass only if keys, values and
 * enumeration order all survive.
 */
namespace JetBrains.Util
{
  using System.IO;
  using System.Text;
  using System.Collections.Generic;

  using NUnit.Framework;

  using JetBrains.Util.DataStructures;

  [TestFixture]
  public class TestBinarySerializers
  {
    private static void VerifyOneToListMap(CompactOneToListMap<string, string> map)
    {
      var src = new StringBuilder();
      var copy = new StringBuilder();
      DumpOneToListMap(map, src);

      using (var memory = new MemoryStream())
      {
        var writer = new BinaryWriter(memory);
        BinarySerializers.WriteStringOneToList(writer, map);

        // After writing, the stream sits at its end, so without rewinding the reader would start
        // past the data.
        memory.Position = 0;
        var reader = new BinaryReader(memory);

        // The parameter is reused for the read-back map; the source text was already captured
        // above.
        map = BinarySerializers.ReadStringOneToList(reader);

        DumpOneToListMap(map, copy);
      }

      // Comparison is on text, not objects, so equality rests on the string form of keys and
      // values and on their enumeration order.
      Assert.AreEqual(copy.ToString(), src.ToString());
    }

    private static void VerifyStringDictionary(IDictionary<string, string> map)
    {
      var src = new StringBuilder();
      var copy = new StringBuilder();
      DumpDictionary(map, src);

      using (var memory = new MemoryStream())
      {
        var writer = new BinaryWriter(memory);
        BinarySerializers.WriteStringDictionary(writer, map);

        memory.Position = 0;
        var reader = new BinaryReader(memory);

        map = BinarySerializers.ReadStringDictionary(reader);
        DumpDictionary(map, copy);
      }

      Assert.AreEqual(copy.ToString(), src.ToString());
    }

    private static void DumpDictionary<TK, TV>(IEnumerable<KeyValuePair<TK, TV>> dict, StringBuilder builder)
    {
      foreach (var pair in dict)
        builder.AppendLine(pair.Key + " = " + pair.Value);
    }

    /// <summary>
    /// Prints the key and " =", then each value on its own line after a space. Key "a" with b1, b2
    /// and b3 yields "a = b1", " b2", " b3".
    /// </summary>
    private static void DumpOneToListMap<TK, TV>(IEnumerable<KeyValuePair<TK, IList<TV>>> map, StringBuilder builder)
    {
      foreach (var pair in map)
      {
        builder.Append(pair.Key + " =");
        foreach (var value in pair.Value)
          builder.AppendLine(" " + value);
      }
    }

    [Test]
    public void StringDictionaryEmpty()
    {
      VerifyStringDictionary(new Dictionary<string, string>());
    }

    [Test]
    public void StringDictionaryOne()
    {
      VerifyStringDictionary(new Dictionary<string, string>
        {
          { "a", "b" }
        });
    }

    [Test]
    public void StringDictionarySome()
    {
      VerifyStringDictionary(new Dictionary<string, string>
        {
          { "a", "b" },
          { "b", "c" }
        });
    }

    [Test]
    public void StringOneToListEmpty()
    {
      VerifyOneToListMap(new CompactOneToListMap<string, string>());
    }

    [Test]
    public void StringOneToListManyValues()
    {
      var map = new CompactOneToListMap<string, string>();
      map.AddValue("a", "b1");
      map.AddValue("a", "b2");
      map.AddValue("a", "b3");
      map.AddValue("c", "d");
      VerifyOneToListMap(map);
    }

    [Test]
    public void StringOneToListStandardDictionary()
    {
      var map = new CompactOneToListMap<string, string>();
      map.AddValue("a", "b");
      map.AddValue("c", "d");
      VerifyOneToListMap(map);
    }
  }
}
