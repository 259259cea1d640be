namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// A token of a C# file: its kind, text and place ([Start, End) offsets, 1-based line of its start and end).
  /// </summary>
  public sealed class Token
  {
    public readonly TokenKind Kind;
    public readonly string Text;
    public readonly int Start;
    public readonly int End;
    public readonly int Line;
    public readonly int EndLine;

    public Token(TokenKind kind, string text, int start, int end, int line, int endLine)
    {
      Kind = kind;
      Text = text;
      Start = start;
      End = end;
      Line = line;
      EndLine = endLine;
    }

    public bool Is(string text)
    {
      return Kind != TokenKind.Literal && Text == text;
    }

    public override string ToString()
    {
      return Text;
    }
  }
}
