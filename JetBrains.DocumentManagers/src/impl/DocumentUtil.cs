using System;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Text;

namespace JetBrains.DocumentManagers.impl
{
  public static class DocumentUtil
  {
    /// <summary>
    /// The text of a file for a document. With <paramref name="detectEncoding"/>, a byte order mark
    /// at the file's start tells the encoding; without one (or without detection) the text is read
    /// in the default encoding.
    /// </summary>
    [NotNull]
    public static string ReadTextFromFile([NotNull] FileSystemPath location, bool detectEncoding)
    {
      if (location == null) throw new ArgumentNullException("location");
      Encoding encoding;
      using (Stream stream = location.OpenFileForReading())
        return ReadText(stream, detectEncoding, out encoding);
    }

    /// <summary>Reads the stream to its end; <paramref name="encoding"/> is the one the text was read in.</summary>
    [NotNull]
    internal static string ReadText([NotNull] Stream stream, bool detectEncoding, out Encoding encoding)
    {
      using (var reader = new StreamReader(stream, EncodingUtil.DefaultEncoding, detectEncoding))
      {
        string text = reader.ReadToEnd();
        encoding = reader.CurrentEncoding;
        return text;
      }
    }
  }
}
