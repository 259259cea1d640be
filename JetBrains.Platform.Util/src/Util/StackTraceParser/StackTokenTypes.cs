namespace JetBrains.Util.StackTraceParser
{
  /// <summary>
  /// Kind of a token of <see cref="StackTraceLexer"/>; the token types are the fixed instances in <see cref="StackTokenTypes"/>.
  /// </summary>
  public class StackTokenType
  {
    private readonly string myName;

    public StackTokenType(string name)
    {
      myName = name;
    }

    public string Name
    {
      get { return myName; }
    }

    public override string ToString()
    {
      return myName;
    }
  }

  /// <summary>A name made of letters, digits, underscores and backquotes.</summary>
  public class WordTokenType : StackTokenType
  {
    public WordTokenType(string name) : base(name)
    {
    }
  }

  /// <summary>A run of decimal digits.</summary>
  public class NumberTokenType : StackTokenType
  {
    public NumberTokenType(string name) : base(name)
    {
    }
  }

  /// <summary>One punctuation character (a path separator is not a symbol).</summary>
  public class SymbolTokenType : StackTokenType
  {
    public SymbolTokenType(string name) : base(name)
    {
    }
  }

  public static class StackTokenTypes
  {
    public static readonly StackTokenType WHITESPACE = new StackTokenType("WHITESPACE");
    /// <summary>'\' or '/', also with a colon before it as after a drive letter ("c:\").</summary>
    public static readonly StackTokenType PATH_SEPARATOR = new StackTokenType("PATH_SEPARATOR");
    public static readonly WordTokenType IDENTIFIER = new WordTokenType("IDENTIFIER");
    public static readonly NumberTokenType NUMBER = new NumberTokenType("NUMBER");
    public static readonly SymbolTokenType DOT = new SymbolTokenType("DOT");
    public static readonly SymbolTokenType COLON = new SymbolTokenType("COLON");
    public static readonly SymbolTokenType COMMA = new SymbolTokenType("COMMA");
    public static readonly SymbolTokenType LPARENTH = new SymbolTokenType("LPARENTH");
    public static readonly SymbolTokenType RPARENTH = new SymbolTokenType("RPARENTH");
    public static readonly SymbolTokenType LBRACKET = new SymbolTokenType("LBRACKET");
    public static readonly SymbolTokenType RBRACKET = new SymbolTokenType("RBRACKET");
    public static readonly SymbolTokenType LBRACE = new SymbolTokenType("LBRACE");
    public static readonly SymbolTokenType RBRACE = new SymbolTokenType("RBRACE");
    public static readonly SymbolTokenType LANGLE = new SymbolTokenType("LANGLE");
    public static readonly SymbolTokenType RANGLE = new SymbolTokenType("RANGLE");
    public static readonly SymbolTokenType AMPERSAND = new SymbolTokenType("AMPERSAND");
    public static readonly SymbolTokenType ASTERISK = new SymbolTokenType("ASTERISK");
    public static readonly SymbolTokenType EQUALS = new SymbolTokenType("EQUALS");
    public static readonly SymbolTokenType QUOTATION = new SymbolTokenType("QUOTATION");
    public static readonly SymbolTokenType MINUS = new SymbolTokenType("MINUS");
    /// <summary>Any other character.</summary>
    public static readonly SymbolTokenType SYMBOL = new SymbolTokenType("SYMBOL");

    /// <summary>
    /// The token type of a one-character punctuation token; <see cref="SYMBOL"/> for a character with no type of its own.
    /// </summary>
    public static SymbolTokenType GetSymbol(char c)
    {
      switch (c)
      {
        case '.': return DOT;
        case ':': return COLON;
        case ',': return COMMA;
        case '(': return LPARENTH;
        case ')': return RPARENTH;
        case '[': return LBRACKET;
        case ']': return RBRACKET;
        case '{': return LBRACE;
        case '}': return RBRACE;
        case '<': return LANGLE;
        case '>': return RANGLE;
        case '&': return AMPERSAND;
        case '*': return ASTERISK;
        case '=': return EQUALS;
        case '"': return QUOTATION;
        case '-': return MINUS;
        default: return SYMBOL;
      }
    }
  }
}
