using System.Collections;
using System.Text;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// One command line from separate arguments and back, with the quoting that .NET and Mono use to
  /// split a process's command line into args: blanks separate arguments; double quotes group;
  /// backslashes are literal except before a double quote, where 2n backslashes give n and 2n+1
  /// give n and a literal quote.
  /// </summary>
  public static class CommandLineHelper
  {
    public static string Join(string[] args)
    {
      var sb = new StringBuilder();
      foreach (string arg in args)
      {
        if (sb.Length > 0) sb.Append(' ');
        Quote(sb, arg ?? "");
      }
      return sb.ToString();
    }

    private static void Quote(StringBuilder sb, string arg)
    {
      if (arg.Length > 0 && arg.IndexOfAny(new[] {' ', '\t', '\n', '"'}) < 0)
      {
        sb.Append(arg);
        return;
      }
      sb.Append('"');
      int backslashes = 0;
      foreach (char c in arg)
      {
        if (c == '\\')
        {
          backslashes++;
          continue;
        }
        // Backslashes before a quote are doubled, and the quote itself is escaped.
        sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
        backslashes = 0;
        sb.Append(c);
      }
      // Backslashes before the closing quote are doubled too.
      sb.Append('\\', backslashes * 2);
      sb.Append('"');
    }

    public static string[] SplitCommandLine(string commandLine)
    {
      var result = new ArrayList();
      var current = new StringBuilder();
      bool inArgument = false;
      bool inQuotes = false;
      int i = 0;
      while (i < commandLine.Length)
      {
        char c = commandLine[i];
        if (c == '\\')
        {
          int backslashes = 0;
          while (i < commandLine.Length && commandLine[i] == '\\')
          {
            backslashes++;
            i++;
          }
          if (i < commandLine.Length && commandLine[i] == '"')
          {
            current.Append('\\', backslashes / 2);
            if (backslashes % 2 == 1)
            {
              current.Append('"');
              i++;
            }
          }
          else
            current.Append('\\', backslashes);
          inArgument = true;
          continue;
        }
        if (c == '"')
        {
          inQuotes = !inQuotes;
          inArgument = true;
        }
        else if (!inQuotes && (c == ' ' || c == '\t' || c == '\n' || c == '\r'))
        {
          if (inArgument)
          {
            result.Add(current.ToString());
            current.Length = 0;
            inArgument = false;
          }
        }
        else
        {
          current.Append(c);
          inArgument = true;
        }
        i++;
      }
      if (inArgument)
        result.Add(current.ToString());
      return (string[]) result.ToArray(typeof (string));
    }
  }
}
