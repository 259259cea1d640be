using JetBrains.Text;

namespace JetBrains.Util.StackTraceParser
{
  /// <summary>
  /// Splits the text of a stack trace into words, numbers, whitespace runs, path separators and one-character symbols.
  /// After the last token <see cref="TokenType"/> is null.
  /// </summary>
  public class StackTraceLexer
  {
    /// <summary>
    /// A lexer position to go back to; <see cref="BufferStart"/> is the start of the token it was saved at.
    /// </summary>
    public struct State
    {
      private readonly int myBufferStart;
      private readonly int myBufferEnd;
      private readonly StackTokenType myTokenType;

      internal State(int bufferStart, int bufferEnd, StackTokenType tokenType)
      {
        myBufferStart = bufferStart;
        myBufferEnd = bufferEnd;
        myTokenType = tokenType;
      }

      public int BufferStart
      {
        get { return myBufferStart; }
      }

      internal int BufferEnd
      {
        get { return myBufferEnd; }
      }

      internal StackTokenType TokenType
      {
        get { return myTokenType; }
      }
    }

    private readonly IBuffer myBuffer;
    private int myTokenStart;
    private int myTokenEnd;
    private StackTokenType myTokenType;

    public StackTraceLexer(IBuffer buffer)
    {
      myBuffer = buffer;
    }

    public IBuffer Buffer
    {
      get { return myBuffer; }
    }

    public StackTokenType TokenType
    {
      get { return myTokenType; }
    }

    public int TokenStart
    {
      get { return myTokenStart; }
    }

    public int TokenEnd
    {
      get { return myTokenEnd; }
    }

    public string TokenText
    {
      get { return myBuffer.GetText(new TextRange(myTokenStart, myTokenEnd)); }
    }

    /// <summary>
    /// Line breaks of any kind ("\r\n", "\r") become "\n".
    /// </summary>
    public static string Normalize(string text)
    {
      return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    public void Start()
    {
      Locate(0);
    }

    /// <summary>
    /// Moves to the next token; false when there is none.
    /// </summary>
    public bool Advance()
    {
      Locate(myTokenEnd);
      return myTokenType != null;
    }

    public State SaveState()
    {
      return new State(myTokenStart, myTokenEnd, myTokenType);
    }

    public void RestoreState(State state)
    {
      myTokenStart = state.BufferStart;
      myTokenEnd = state.BufferEnd;
      myTokenType = state.TokenType;
    }

    private void Locate(int start)
    {
      int length = myBuffer.Length;
      myTokenStart = start;
      if (start >= length)
      {
        myTokenEnd = length;
        myTokenStart = length;
        myTokenType = null;
        return;
      }

      int end = start + 1;
      char c = myBuffer[start];
      if (char.IsWhiteSpace(c))
      {
        while (end < length && char.IsWhiteSpace(myBuffer[end]))
          end++;
        myTokenType = StackTokenTypes.WHITESPACE;
      }
      else if (char.IsLetter(c) || c == '_')
      {
        while (end < length && IsWordPart(myBuffer[end]))
          end++;
        myTokenType = StackTokenTypes.IDENTIFIER;
      }
      else if (char.IsDigit(c))
      {
        while (end < length && char.IsDigit(myBuffer[end]))
          end++;
        myTokenType = StackTokenTypes.NUMBER;
      }
      else if (IsSlash(c))
        myTokenType = StackTokenTypes.PATH_SEPARATOR;
      else if (c == ':' && end < length && IsSlash(myBuffer[end]))
      {
        end++;
        myTokenType = StackTokenTypes.PATH_SEPARATOR;
      }
      else
        myTokenType = StackTokenTypes.GetSymbol(c);
      myTokenEnd = end;
    }

    private static bool IsWordPart(char c)
    {
      return char.IsLetterOrDigit(c) || c == '_' || c == '`';
    }

    private static bool IsSlash(char c)
    {
      return c == '\\' || c == '/';
    }
  }
}
