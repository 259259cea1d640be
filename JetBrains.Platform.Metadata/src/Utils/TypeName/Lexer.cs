/*
 * These are the tokens the type-name lexer hands to the parser. A Token carries only its kind, and
 * a NameToken adds an identifier's unescaped text and its source range.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.TypeName
{
  internal class Token
  {
    readonly TokenType myType;

    public Token(TokenType t)
    {
      myType = t;
    }

    public TokenType Type
    {
      get { return myType; }
    }


    public override string ToString()
    {
      return myType.ToString();
    }

    /// <summary>
    /// This is a bitwise test, so a TokenType that combines several flags matches a token of any
    /// one of them.
    /// </summary>
    public bool IsType(TokenType type)
    {
      return (myType & type) != 0;
    }
  }

  internal class NameToken : Token
  {
    public NameToken(string val, TextRange range)
      : base(TokenType.Identifier)
    {
      Value = val;
      Range = range;
    }

    public string Value { get; private set; }
    public TextRange Range { get; private set; }

    public override string ToString()
    {
      return base.ToString() + ", range=" + Range + ", value=" + Value;
    }
  }  

}
