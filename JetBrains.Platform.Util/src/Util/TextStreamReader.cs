using System;
using System.IO;

namespace JetBrains.Util
{
  // usefull if you need ReadToEnd but you don't want it's magic to be changed
  [Obsolete("Inconsistent treatment of line endings due to TextUtil::ReadToEnd, don't use unless you absolutely wish to kill them.")]
  public class TextStreamReader: StreamReader
  {
    public TextStreamReader(FileSystemPath fileName) : base(FileSystemPathEx.OpenFileForReading(fileName))
    {}

    /// <summary>
    /// Unlike the base reader, line endings are rewritten to '\n' and the trailing line break is
    /// dropped.
    /// </summary>
    public override string ReadToEnd()
    {
      // TextUtil.ReadToEnd closes this reader, so no further reads are possible after this call.
      return TextUtil.ReadToEnd(this);
    }
  }


  // usefull if you need ReadToEnd but you don't want it's magic to be changed
  [Obsolete("Inconsistent treatment of line endings due to TextUtil::ReadToEnd, don't use unless you absolutely wish to kill them.")]
  public class TextStringReader: StringReader
  {
    public TextStringReader(string buffer)
      : base(buffer)
    {}

    /// <summary>
    /// Same line-ending rewrite as TextStreamReader: "a\r\nb\r\n" comes back as "a\nb".
    /// </summary>
    public override string ReadToEnd()
    {
      return TextUtil.ReadToEnd(this);
    }
  };
}
