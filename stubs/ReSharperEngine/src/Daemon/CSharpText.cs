// Stand-in (stubs/ReSharperEngine): the little the engine's inspections know of C# text: comments, string and character
// literals are told apart from code. Code keeps its offsets with comments and literals blanked out (line breaks kept).
using System.Collections.Generic;
using System.Text;
using JetBrains.Util;

namespace JetBrains.ReSharper.Daemon
{
  internal class CSharpText
  {
    public readonly string Text;
    /// <summary>The text with comments and literals replaced by spaces.</summary>
    public readonly string Code;
    /// <summary>The comments with their ranges (the delimiters included).</summary>
    public readonly List<KeyValuePair<TextRange, string>> Comments = new List<KeyValuePair<TextRange, string>>();

    private readonly List<int> myLineStarts = new List<int> {0};

    public CSharpText(string text)
    {
      Text = text;
      var code = new StringBuilder(text);
      int i = 0;
      while (i < text.Length)
      {
        char c = text[i];
        int start = i;
        if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
        {
          while (i < text.Length && text[i] != '\n')
            i++;
          AddComment(code, start, i);
        }
        else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
        {
          int end = text.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
          i = end < 0 ? text.Length : end + 2;
          AddComment(code, start, i);
        }
        else if (c == '"' || c == '\'' || (c == '@' && i + 1 < text.Length && text[i + 1] == '"'))
        {
          bool verbatim = c == '@';
          char quote = verbatim ? '"' : c;
          i += verbatim ? 2 : 1;
          while (i < text.Length)
          {
            if (!verbatim && text[i] == '\\')
              i += 2;
            else if (text[i] == quote && verbatim && i + 1 < text.Length && text[i + 1] == '"')
              i += 2;
            else if (text[i] == quote || (!verbatim && text[i] == '\n'))
            {
              i++;
              break;
            }
            else
              i++;
          }
          if (i > text.Length)
            i = text.Length;
          Blank(code, start, i);
        }
        else
          i++;
      }
      Code = code.ToString();
      for (int j = 0; j < text.Length; j++)
        if (text[j] == '\n')
          myLineStarts.Add(j + 1);
    }

    private void AddComment(StringBuilder code, int start, int end)
    {
      Comments.Add(new KeyValuePair<TextRange, string>(new TextRange(start, end), Text.Substring(start, end - start)));
      Blank(code, start, end);
    }

    private void Blank(StringBuilder code, int start, int end)
    {
      for (int j = start; j < end; j++)
      {
        if (code[j] != '\n' && code[j] != '\r')
          code[j] = ' ';
      }
    }

    /// <summary>The 1-based line of an offset.</summary>
    public int GetLine(int offset)
    {
      int index = myLineStarts.BinarySearch(offset);
      return (index >= 0 ? index : ~index - 1) + 1;
    }
  }
}
