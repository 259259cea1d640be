/*
 * Reads every remaining line from a reader, joins the lines with '\n' and then closes the reader.
 * For example, "a\r\nb\n" yields "a\nb": CR LF becomes LF and the final line break is lost. Empty
 * input yields an empty string.
 */
using System;
using System.IO;
using System.Text;

namespace JetBrains.Util {
  [Obsolete("Inconsistent treatment of line endings, don't use unless you absolutely wish to kill them.")]
  public class TextUtil
  {
    [Obsolete("Inconsistent treatment of line endings, don't use unless you absolutely wish to kill them.")]
    public static string ReadToEnd(TextReader reader)
    {
      StringBuilder sb = new StringBuilder();
      String line = reader.ReadLine();
      if (line != null) {
        sb.Append(line);
        for (line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
          sb.Append('\n');
          sb.Append(line);
        }
      }
      reader.Close();
      return sb.ToString();
    }
  }
}
