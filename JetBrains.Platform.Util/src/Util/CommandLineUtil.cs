using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Joins arguments into a single command line and splits one back, following the Windows CRT
  /// quoting rules for backslashes and double quotes.
  /// </summary>
  public static class CommandLineUtil
  {
    /// <summary>
    /// Create argv string from strings like System.Diagnostics.ProcessStartInfo.Arguments "Specifies a set of command-line
    /// arguments to use when starting the application." Such strings follow CRT parsing rules.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="args"></paramref> is null.</exception>
    [NotNull]
    public static string ToString
      ([NotNull] IEnumerable<string> args)
    {
      if (args == null)
        throw new ArgumentNullException("args");

      var stringBuilder = new StringBuilder(); // will contain argv string

      // we will follow the rules from here http://msdn.microsoft.com/en-us/library/system.diagnostics.processstartinfo.arguments.aspx
      foreach (var argument in args)
      {
        if (stringBuilder.Length != 0)
          stringBuilder.Append(' ');

        // Empty arguments are quoted too, so that they survive as "" instead of vanishing.
        bool containsSpace = argument.Length == 0 || argument.IndexOfAny(new[] {' ', '\t'}) >= 0;
        if (containsSpace)
          stringBuilder.Append('"');

        for (int i = 0, length = argument.Length; i < length; i++)
        {
          // A quote that is not preceded by backslashes is emitted as \".
          if (argument[i] != '\\')
          {
            if (argument[i] != '"')
              stringBuilder.Append(argument[i]);
            else // argument[i] == '"'
              stringBuilder.Append("\\\"");
            continue;
          }

          // we have slash here
          int backslashCount = 1;
          // Backslashes only need escaping when they precede a quote, either a literal one or the
          // closing one added below.
          while (++i < length && argument[i] == '\\')
            backslashCount++;

          // Trailing backslashes inside quotes are doubled so the closing quote is not escaped: a\
          // becomes "a\\" when the argument contains a space.
          if (containsSpace && i >= length)
          {
            // we are at the end of a string enclosed in "", so just dublicate all slash at the end
            stringBuilder.Append('\\', 2 * backslashCount);
            i--; // we danger when this position is earlier than i >= length
          }
          else if (i < length && argument[i] == '"')
          {
            // n backslashes before a quote become 2n+1, e.g. \" becomes \\\".
            stringBuilder.Append('\\', 2 * backslashCount + 1);
            stringBuilder.Append('"');
          }
          else
          {
            stringBuilder.Append('\\', backslashCount);
            // Steps back so that the next loop iteration handles the non-backslash character.
            i--; // peeking too much
          }
        }

        if (containsSpace)
          stringBuilder.Append('"');
      }

      return stringBuilder.ToString();
    }

    /// <summary>
    /// Parse string to argv format "as RT library in all Windows versions"
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="args"></paramref> is null.</exception>
    [NotNull]
    public static string[] ToArray
      ([NotNull] string args)
    {
      if (args == null)
        throw new ArgumentNullException("args");

      int numChars = args.Length;

      var result = new List<string>();
      var builder = new StringBuilder();
      bool wasDoubleQuote = false;
      // Quote state toggles on every unescaped quote. Whitespace only separates arguments while
      // outside quotes.
      bool spaceAsDelimitter = true; // false when we verify double quotes rules

      Action toggleDoubleQuoteRules = () =>
        {
          spaceAsDelimitter = !spaceAsDelimitter;
          wasDoubleQuote = true;
        };

      Action flushArg = () =>
        {
          // Adds an argument only if it has content or a quote was seen, so "" yields an empty
          // argument and runs of spaces yield none.
          if (wasDoubleQuote || builder.Length != 0)
          {
            // only add the empty string result when double quote was there 
            result.Add(builder.ToString());
            builder.Length = 0; // clear the string
            wasDoubleQuote = false;
          }
        };

      for (int index = 0; index < numChars; index++)
      {
        if (args[index] == '\\')
        {
          // how many backslashes do we have in a row ?
          int backslashCount = 1;
          while (++index < numChars && args[index] == '\\')
            backslashCount++;

          if (index < numChars && args[index] == '"')
          {
            // 2n backslashes before a quote give n backslashes and a quote toggle; 2n+1 give n
            // backslashes and a literal quote.
            builder.Append('\\', backslashCount / 2);
            if ((backslashCount & 1) == 0)
              toggleDoubleQuoteRules();
            else
              builder.Append('"');
          }
          else
          {
            builder.Append('\\', backslashCount);
            index--;
          }

          continue;
        }

        if (args[index] == '"')
        {
          toggleDoubleQuoteRules();
          continue;
        }

        if (spaceAsDelimitter && (args[index] == ' ' || args[index] == '\t'))
        {
          // process whole arg
          while (++index < numChars && (args[index] == ' ' || args[index] == '\t'))
            ;

          // Steps back to the last whitespace so the loop increment lands on the next argument's
          // first character.
          index--;
          flushArg();
          continue;
        }

        builder.Append(args[index]);
      }

      flushArg();

      return result.ToArray();
    }
  }
}
