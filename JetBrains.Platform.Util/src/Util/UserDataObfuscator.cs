/*
 * Finds path-like substrings such as "<Proj>\src\a.cs" in a text and replaces each with a copy
 * whose letters are randomly altered. Backslashes, digits, dots and angle brackets are kept. Parse
 * runs a character state machine that splits each path into segments and backslash parts. Each
 * resulting Path rebuilds its text with ToString and rewrites its own segment builders in place
 * with Mangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JetBrains.Util
{
  public static class UserDataObfuscator
  {
    public static string Obfuscate(string text)
    {
      // Replace changes every occurrence, so a path repeated in the text gets the same altered
      // form throughout.
      var paths = Parse(text);
      foreach (var path in paths)
      {
        // Must be read before Mangle, which rewrites the same StringBuilders that ToString reads.
        var pathText = path.ToString();
        text = text.Replace(pathText, path.Mangle());
      }
      return text;
    }

    /// <summary>
    /// Trace for "see &lt;Proj&gt;\src\a.cs ": '&lt;' starts a segment, and "Proj&gt;" completes
    /// "&lt;Proj&gt;". Each backslash stores the current segment plus a "\" part, and a letter
    /// starts the next segment. The final space stores "a.cs" and emits the path. Characters
    /// matching no rule, such as '_', are skipped without being stored or changing state, and a
    /// path is emitted only when a space ends it.
    /// </summary>
    private static IEnumerable<Path> Parse(string text)
    {
      var state = State.None;

      var part = new Part
                   {
                     Text = new StringBuilder()
                   };

      var parts = new List<Part>();
      var paths = new List<Path>();

      for (var i = 0; i < text.Length; i++)
      {
        char ch = text[i];
        if (ch == '<')
        {
          if (state == State.None || state == State.ParsedPathPart)
          {
            part = new Part { Text = new StringBuilder() };
            state = State.ParsingProjectPart;
            part.Text.Append(ch);
            continue;
          }
        }

        if (ch == '.' || Char.IsLetterOrDigit(ch))
        {
          if (state == State.ParsingProjectPart)
          {
            part.Text.Append(ch);
            continue;
          }
        }

        if (ch == '>' && state == State.ParsingProjectPart)
        {
          state = State.ParsedProjectPart;
          part.Text.Append(ch);
          continue;
        }

        if (ch == '\\')
        {
          if (state == State.ParsedProjectPart || state == State.ParsingProjectPart)
          {
            parts.Add(part);
            parts.Add(new Part { Text = new StringBuilder(@"\") });
            state = State.ParsedPathPart;
            part = new Part
                     {
                       Text = new StringBuilder()
                     };
            continue;
          }
        }

        if (ch == '.' || Char.IsLetterOrDigit(ch))
        {
          // A letter, digit or dot directly after "<Name>", with fewer than two stored parts,
          // means no backslash followed, so scanning drops back to None.
          if (state == State.ParsedProjectPart && parts.Count < 2)
          {
            state = State.None;
            continue;
          }
        }

        if (ch == '.' || Char.IsLetterOrDigit(ch))
        {
          if (state == State.ParsedPathPart)
          {
            part.Text.Append(ch);
            state = State.ParsingProjectPart;
            continue;
          }
        }

        if (ch == ' ' && state == State.ParsingProjectPart)
        {
          state = State.None;
          parts.Add(part);
          paths.Add(new Path {Parts = parts.ToArray()});
          parts = new List<Part>();
        }
      }

      return paths;
    }

    enum State
    {
      ParsingProjectPart,
      ParsedProjectPart,
      ParsedPathPart,
      None
    }

    class Path
    {
      public Part[] Parts { private get; set; }

      public override string ToString()
      {
        var builder = new StringBuilder();
        foreach (var part in Parts)
        {
          builder.Append(part.Text);
        }
        return builder.ToString();
      }

      public string Mangle()
      {
        var random = new Random();
        foreach (var part in Parts)
        {
          for (var i = 0; i < part.Text.Length; i++)
          {
            var ch = part.Text[i];
            // An upper-case letter stays upper-case after its shift, so the lower-case test below
            // never fires for it.
            if (ch >= 'A' && ch <= 'Z')
            {
              ch = Shift(ch, random, 65, 90);
              part.Text[i] = ch;
            }
            if (ch >= 'a' && ch <= 'z')
            {
              ch = Shift(ch, random, 97, 122);
              part.Text[i] = ch;
            }
          }
        }
        return ToString();
      }

      /// <summary>
      /// Moves ch toward the farther range end by a random amount below that distance, so the
      /// result stays in [lower, upper]. E.g. 'c' in 'a'..'z': distanceToLower=2, distanceToUpper=23, so it moves up by 0 to 22.
      /// </summary>
      private static char Shift(char ch, Random random, int lower, int upper)
      {
        var distanceToLower = (ch - lower);
        var distanceToUpper = (upper - ch);
        var max = Math.Max(distanceToLower, distanceToUpper);
        // Next(max) yields 0 to max-1, and max is at least 13 in either letter range; an offset of
        // 0 leaves the letter unchanged.
        var offset = random.Next(max);
        if (max == distanceToLower)
          ch = (char) (ch - offset);
        else
          ch = (char) (ch + offset);
        return ch;
      }
    }

    class Part
    {
      public StringBuilder Text { get; set; }
    }
  }
}
