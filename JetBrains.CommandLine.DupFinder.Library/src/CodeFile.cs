using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// One C# file as the search sees it: its tokens, each token's normalized text (what it is compared by, null when it is
  /// left out of comparison), and its blocks: each { } pair with the header before it (a member's or statement's
  /// head: the tokens since the previous ';', '{' or '}' of the same level).
  /// </summary>
  public class CodeFile
  {
    private enum BlockKind
    {
      Type,
      Code,
      Other
    }

    public sealed class Block
    {
      public int HeaderStart;
      public int Open;
      public int Close;
    }

    private static readonly HashSet<string> ourTypeKeywords = new HashSet<string> { "class", "struct", "interface", "enum", "namespace" };
    private static readonly HashSet<string> ourAccessors = new HashSet<string> { "get", "set", "add", "remove" };
    // Contextual keywords that may stand before an identifier without declaring it.
    private static readonly HashSet<string> ourNotTypes = new HashSet<string>
    {
      "await", "yield", "from", "where", "select", "group", "into", "orderby", "join", "let", "on", "equals", "by",
      "ascending", "descending", "partial", "global", "nameof"
    };
    private static readonly HashSet<string> ourLocalEnds = new HashSet<string> { "=", ";", ",", "in", ")" };
    private static readonly HashSet<string> ourFieldEnds = new HashSet<string> { "=", ";", "," };

    [NotNull] public readonly FileSystemPath Path;
    [NotNull] public readonly string Text;
    [NotNull] public readonly List<Token> Tokens;
    [NotNull] public readonly string[] Normalized;
    [NotNull] public readonly List<Block> Blocks = new List<Block>();

    private readonly HashingSettings myHashing;
    private readonly BlockKind[] myEnclosing;
    // The outermost code block (member body) each token is in, as the index of its '{', or -1.
    private readonly int[] myBody;
    private readonly bool[] myTypeName;
    private readonly bool[] myQualifier;

    public CodeFile([NotNull] FileSystemPath path, [NotNull] string text, [NotNull] List<Token> tokens, [NotNull] HashingSettings hashing)
    {
      Path = path;
      Text = text;
      Tokens = tokens;
      myHashing = hashing;
      Normalized = new string[tokens.Count];
      myEnclosing = new BlockKind[tokens.Count];
      myBody = new int[tokens.Count];
      myTypeName = new bool[tokens.Count];
      myQualifier = new bool[tokens.Count];

      FindBlocks();
      FindTypes();
      Normalize();
    }

    /// <summary>
    /// The cost of tokens [start, end]: how many of them are compared.
    /// </summary>
    public int Cost(int start, int end)
    {
      var cost = 0;
      for (var i = start; i <= end; i++)
        if (Normalized[i] != null)
          cost++;
      return cost;
    }

    /// <summary>
    /// What tokens [start, end] are compared by.
    /// </summary>
    public string Key(int start, int end)
    {
      return string.Join("\u0001", Normalized.Skip(start).Take(end - start + 1).Where(n => n != null));
    }

    private bool Is(int index, string text)
    {
      return index >= 0 && index < Tokens.Count && Tokens[index].Is(text);
    }

    private void FindBlocks()
    {
      var stack = new Stack<KeyValuePair<Block, BlockKind>>();
      var boundary = new Stack<int>();
      boundary.Push(0);
      var body = -1;
      for (var i = 0; i < Tokens.Count; i++)
      {
        var enclosing = stack.Count == 0 ? BlockKind.Type : stack.Peek().Value;
        myEnclosing[i] = enclosing;
        myBody[i] = body;
        var token = Tokens[i];
        if (token.Is("{"))
        {
          var headerStart = boundary.Peek();
          var header = Tokens.Skip(headerStart).Take(i - headerStart).ToList();
          BlockKind kind;
          if (header.Any(t => t.Kind == TokenKind.Keyword && ourTypeKeywords.Contains(t.Text)))
            kind = BlockKind.Type;
          else if (enclosing == BlockKind.Code || header.Any(t => t.Is("(") || t.Is("=") || t.Is("=>")) || (header.Count == 1 && ourAccessors.Contains(header[0].Text)))
            kind = BlockKind.Code;
          else
            kind = BlockKind.Other;
          if (kind == BlockKind.Code && body < 0)
            body = i;
          myBody[i] = body;
          stack.Push(new KeyValuePair<Block, BlockKind>(new Block { HeaderStart = headerStart, Open = i }, kind));
          boundary.Pop();
          boundary.Push(i + 1);
          boundary.Push(i + 1);
        }
        else if (token.Is("}") && stack.Count > 0)
        {
          var block = stack.Pop().Key;
          block.Close = i;
          Blocks.Add(block);
          boundary.Pop();
          boundary.Pop();
          boundary.Push(i + 1);
          if (body == block.Open)
            body = -1;
        }
        else if (token.Is(";"))
        {
          boundary.Pop();
          boundary.Push(i + 1);
        }
      }
    }

    /// <summary>
    /// The end (exclusive) of a type name starting at index: a name with qualifiers, type arguments, '?' and array
    /// ranks; -1 when none starts there. Marks the type names and qualifiers it passes when mark is set.
    /// </summary>
    private int TypeEnd(int index, bool mark)
    {
      if (index >= Tokens.Count)
        return -1;
      var token = Tokens[index];
      int end;
      if (token.Kind == TokenKind.Keyword && CSharpLexer.PredefinedTypes.Contains(token.Text))
      {
        if (mark)
          myTypeName[index] = true;
        end = index + 1;
      }
      else if (token.Kind == TokenKind.Identifier && !ourNotTypes.Contains(token.Text))
      {
        end = index + 1;
        while ((Is(end, ".") || Is(end, "::")) && end + 1 < Tokens.Count && Tokens[end + 1].Kind == TokenKind.Identifier)
          end += 2;
        if (mark)
        {
          for (var i = index; i < end - 1; i++)
            myQualifier[i] = true;
          myTypeName[end - 1] = true;
        }
        if (Is(end, "<"))
        {
          var argumentsEnd = TypeArgumentsEnd(end, false);
          if (argumentsEnd > 0)
          {
            if (mark)
              TypeArgumentsEnd(end, true);
            end = argumentsEnd;
          }
        }
      }
      else
        return -1;

      if (Is(end, "?"))
        end++;
      while (Is(end, "["))
      {
        var close = end + 1;
        while (Is(close, ","))
          close++;
        if (!Is(close, "]"))
          break;
        end = close + 1;
      }
      return end;
    }

    private int TypeArgumentsEnd(int open, bool mark)
    {
      var index = open + 1;
      while (true)
      {
        var end = TypeEnd(index, mark);
        if (end < 0)
          return -1;
        if (Is(end, ">"))
          return end + 1;
        if (!Is(end, ","))
          return -1;
        index = end + 1;
      }
    }

    private readonly HashSet<string> myFields = new HashSet<string>();
    private readonly Dictionary<int, HashSet<string>> myLocals = new Dictionary<int, HashSet<string>>();

    /// <summary>
    /// Type names after new, is, as, inside typeof( ), and before a declared name; declared names in a type's body
    /// are fields, in a member's body locals.
    /// </summary>
    private void FindTypes()
    {
      for (var i = 0; i < Tokens.Count; i++)
      {
        if (Is(i, "new") || Is(i, "is") || Is(i, "as"))
        {
          TypeEnd(i + 1, true);
          continue;
        }
        if ((Is(i, "typeof") || Is(i, "default") || Is(i, "sizeof")) && Is(i + 1, "("))
        {
          var end = TypeEnd(i + 2, false);
          if (end > 0 && Is(end, ")"))
            TypeEnd(i + 2, true);
          continue;
        }
        if (Is(i - 1, ".") || Is(i - 1, "::") || (i > 0 && Tokens[i - 1].Kind == TokenKind.Identifier))
          continue;
        var typeEnd = TypeEnd(i, false);
        if (typeEnd < 0 || typeEnd >= Tokens.Count - 1 || Tokens[typeEnd].Kind != TokenKind.Identifier)
          continue;
        var next = Tokens[typeEnd + 1];
        if (!(next.Kind == TokenKind.Punctuation || next.Is("in")))
          continue;
        TypeEnd(i, true);
        var name = Tokens[typeEnd].Text;
        if (myEnclosing[typeEnd] == BlockKind.Code && ourLocalEnds.Contains(next.Text) && myBody[typeEnd] >= 0)
        {
          HashSet<string> locals;
          if (!myLocals.TryGetValue(myBody[typeEnd], out locals))
            myLocals[myBody[typeEnd]] = locals = new HashSet<string>();
          locals.Add(name);
        }
        else if (myEnclosing[typeEnd] == BlockKind.Type && ourFieldEnds.Contains(next.Text))
          myFields.Add(name);
        i = typeEnd - 1;
      }
    }

    private void Normalize()
    {
      for (var i = 0; i < Tokens.Count; i++)
      {
        var token = Tokens[i];
        var text = token.Text;
        if (token.Kind == TokenKind.Literal && myHashing.DiscardLiterals)
          text = "$literal";
        else if (myQualifier[i] && (myHashing.NormalizeTypes || myHashing.DiscardTypes))
          text = null;
        else if (myTypeName[i] && myHashing.DiscardTypes)
          text = "$type";
        else if (token.Kind == TokenKind.Identifier && !myTypeName[i] && !Is(i - 1, "."))
        {
          HashSet<string> locals;
          if (myHashing.DiscardLocalVariablesName && myBody[i] >= 0 && myLocals.TryGetValue(myBody[i], out locals) && locals.Contains(text))
            text = "$local";
          else if (myHashing.DiscardFieldsName && myFields.Contains(text))
            text = "$field";
        }
        else if (token.Kind == TokenKind.Identifier && Is(i - 1, ".") && Is(i - 2, "this") && myHashing.DiscardFieldsName && myFields.Contains(text))
          text = "$field";
        Normalized[i] = text;
      }
    }
  }
}
