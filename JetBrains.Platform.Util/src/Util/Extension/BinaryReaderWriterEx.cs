/*
 * Binary helpers. A nullable string is written as a boolean presence flag, followed by the string
 * only when present. An enum is written as its ToString name and read back by parsing that name
 * with EnumEx. Readers must read values in the same order and form the writers wrote them.
 */
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Util.Extension
{
  public static class BinaryReaderWriterEx
  {
    public static void WriteNullableString([NotNull] this BinaryWriter writer, [CanBeNull] string s)
    {
      if (s == null)
        writer.Write(false);
      else
      {
        writer.Write(true);
        writer.Write(s);
      }
    }

    [CanBeNull]
    public static string ReadNullableString([NotNull] this BinaryReader reader)
    {
      var hasValue = reader.ReadBoolean();
      if (!hasValue)
        return null;
      return reader.ReadString();
    }

    public static void WriteEnum<T>([NotNull] this BinaryWriter writer, T enumValue)
    {
      writer.Write(enumValue.ToString());
    }

    public static T? ReadEnum<T>([NotNull] this BinaryReader reader) where T : struct
    {
      var enumString = reader.ReadString();
      return EnumEx.ToEnum<T>(enumString);
    }

    /// <summary>
    /// Falls back to defaultValue when EnumEx.ToEnum returns no value for the stored name.
    /// </summary>
    public static T ReadEnum<T>([NotNull] this BinaryReader reader, T defaultValue) where T : struct
    {
      var enumString = reader.ReadString();
      var enumValue = EnumEx.ToEnum<T>(enumString);
      if (!enumValue.HasValue)
        return defaultValue;
      return enumValue.Value;
    }
  }
}
