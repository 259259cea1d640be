/*
 * Recursive-descent parser for the grammar above that turns a type-name string into a tree of
 * ParsedName nodes. The constructor lexes and parses at once, reading with a two-token lookahead,
 * and throws InvalidTypeNameException on input it rejects. A stack holds the nodes under
 * construction: FULLNAME pushes a named node, QUALIFIER swaps the top for a wrapper around it,
 * GENARGS pops a finished argument into its parent's GenericArgs, and ASSEMSPEC writes assembly
 * data onto whatever is on top. Most rule methods report failure by returning false, which
 * propagates up to AQN and becomes an exception; TypeName returns the node left on top.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JetBrains.Util;

// State machine for parsing.
// See BNF's in: in ..build/CLR/docs/standard/syntax.doc
//

// AQN:=   FULLNAME |
//         FULLNAME ',' ASSEMSPEC
// ASSEMSPEC := NAME |
//         ASSEMSPEC ',' NAME
// FULLNAME := NAME GENPARAMS QUALIFIER
// GENPARAMS := EMPTY | '[' GENARGS ']'
// GENARGS := GENARG | GENARGS ',' GENARG
// GENARG := FULLNAME | '[' EAQN ']'
// EAQN := FULLNAME | FULLNAME ',' ASSEMSPEC
// QUALIFIER := EMPTY | ARRAY QUALIFIER | '&' QUALIFIER | '*' QUALIFIER
// ARRAY := '[' RANK ']'
// RANK := EMPTY | ',' RANK
// NAME := alpha-numeric char sequence


namespace JetBrains.Metadata.Utils.TypeName
{
  internal class Parser
  {
    private readonly Lexer myLex;
    private Token myCurrentToken;
    private Token myNextToken;
    /// <summary>
    /// The top of the stack is the node being built; Context and TypeName both peek at it. The
    /// capacity of 2 is only the starting size.
    /// </summary>
    private readonly Stack<ParsedName> myNameStack = new Stack<ParsedName>(2);

    /// <summary>
    /// Parsing is eager, so a malformed name makes the constructor throw.
    /// </summary>
    public Parser(string name)
    {
      myLex = new Lexer(name);
      START();
    }

    public ParsedName TypeName
    {
      get { return Context; }
    }

    /// <summary>
    /// The parser decides on myCurrentToken and peeks at myNextToken; GENPARAMS needs that peek to
    /// tell generic brackets from array brackets.
    /// </summary>
    private void Advance()
    {
      myCurrentToken = myNextToken;
      myNextToken = myLex.NextToken();
    }

    private ParsedName Context
    {
      get { return myNameStack.Peek(); }
    }


    /// <summary>
    /// Fills both lookahead slots before descending into the grammar.
    /// </summary>
    private bool START()
    {
      myCurrentToken = myLex.NextToken();
      myNextToken = myLex.NextToken();
      return AQN();
    }

    private bool AQN()
    {
      if (!myCurrentToken.IsType(TokenType.AQN))
      {
        throw new InvalidTypeNameException("Invalid type name!");
      }

      if (myCurrentToken.IsType(TokenType.End))
      {
        return true;
      }

      if (!FULLNAME())
      {
        throw new InvalidTypeNameException("Invalid type name!");
      }

      if (myCurrentToken.IsType(TokenType.Comma))
      {
        Advance();

        if (!ASSEMSPEC())
        {
          throw new InvalidTypeNameException("Invalid type name!");
        }
      }

      // Any token left after the name and the optional assembly spec, such as a stray ']', rejects
      // the whole input.
      if (!myCurrentToken.IsType(TokenType.End))
      {
        throw new InvalidTypeNameException("Invalid type name!");
      }
      return true;
    }

    /// <summary>
    /// Writes onto the node on top of the stack, which is the outermost wrapper when qualifiers
    /// were parsed, so for "int[], mscorlib" the array node carries the assembly, not "int".
    /// </summary>
    private bool ASSEMSPEC()
    {
      if (!myCurrentToken.IsType(TokenType.Identifier))
      {
        throw new InvalidTypeNameException("Invalid type name! Identifier expected");
      }
      if (myNameStack.Count == 0)
      {
        throw new InvalidTypeNameException("Invalid type name! Assembly qualified empty type");
      }

      var nameToken = (NameToken) myCurrentToken;
      var parsedName = myNameStack.Peek();
      parsedName.AssemblyName = nameToken.Value;
      parsedName.AssemblyNameRange = nameToken.Range;

      //First name is a nameToken, so it could be ommited
      var sb = new StringBuilder(nameToken.Value);
      int start = nameToken.Range.StartOffset;
      int end = nameToken.Range.EndOffset;

      // Each comma becomes ", " and each identifier is appended as is, so "mscorlib
      // ,Culture=neutral" gives "mscorlib, Culture=neutral". Identifiers separated only by
      // whitespace are joined with nothing between them. The loop stops at the first other token,
      // such as ']' or End, and leaves it current.
      while (true)
      {
        Advance();        
        if (myCurrentToken.Type == TokenType.Comma)
        {
          sb.Append(", ");
        }
        else if (myCurrentToken.IsType(TokenType.Identifier))
        {
          nameToken = (NameToken)myCurrentToken;
          sb.Append(nameToken.Value);
          end = nameToken.Range.EndOffset;
        }
        else
        {
          break;
        }
      }

      parsedName = myNameStack.Peek();
      parsedName.AssemblyFullName = sb.ToString();
      // The range spans from the first identifier to the end of the last one; a trailing comma
      // appears in the text but not in the range.
      parsedName.AssemblyFullNameRange = new TextRange(start, end);

      return true;
    }

    private bool FULLNAME()
    {
      if (!myCurrentToken.IsType(TokenType.Identifier))
      {
        return false;
      }

      var nameToken = (NameToken)myCurrentToken;
      // The node stays on the stack for the caller: it becomes the top-level result, is popped by
      // GENARGS, or is wrapped by QUALIFIER.
      myNameStack.Push(new ParsedName(nameToken.Value, nameToken.Range));

      if (!NAME())
      {
        throw new InvalidTypeNameException("Invalid type name!");
      }

      if (!GENPARAMS())
      {
        return false;
      }


      if (!QUALIFIER())
      {
        return false;
      }


      return true;
    }

    private bool GENPARAMS()
    {
      if (!myCurrentToken.IsType(TokenType.GENPARAM))
      {
        return true;
      }

      // An opening bracket followed by ',', ']' or '*' is an array suffix ("[,]", "[]", "[*]"), so
      // it is left for QUALIFIER and the name gets no generic arguments.
      if (myNextToken.IsType(TokenType.Comma)
          || myNextToken.IsType(TokenType.CloseSqBracket)
          || myNextToken.IsType(TokenType.Astrix))
      {
        return true;
      }

      Advance();

      if (!GENARGS())
      {
        return false;
      }

      if (!myCurrentToken.IsType(TokenType.CloseSqBracket))
      {
        return false;
      }

      Advance();

      return true;
    }

    private bool GENARGS()
    {
      if (!myCurrentToken.IsType(TokenType.GENARG))
      {
        return false;
      }

      // The parent is captured before GENARG pushes the argument, because afterwards Context is
      // the argument itself.
      ParsedName grandParent = Context;

      if (!GENARG())
      {
        return false;
      }

      //returned to parent's
      grandParent.GenericArgs.Add(myNameStack.Pop());

      // Arguments are added in source order; each comma recurses for the next one, so
      // "Dictionary`2[A,B]" ends with A and then B in GenericArgs.
      if (myCurrentToken.IsType(TokenType.Comma))
      {
        Advance();

        if (!GENARGS())
        {
          return false;
        }
      }

      return true;
    }

    private bool GENARG()
    {
      if (!myCurrentToken.IsType(TokenType.GENARG))
      {
        return false;
      }

      // A bracketed argument may carry its own assembly spec, as in "[System.Int32, mscorlib]"; an
      // unbracketed one cannot, because its comma would separate arguments.
      if (myCurrentToken.IsType(TokenType.OpenSqBracket))
      {
        Advance();

        if (!EAQN())
        {
          return false;
        }

        if (!myCurrentToken.IsType(TokenType.CloseSqBracket))
        {
          return false;
        }

        Advance();
      }
      else
      {
        if (!FULLNAME())
        {
          return false;
        }
      }

      return true;
    }

    private bool EAQN()
    {
      if (!myCurrentToken.IsType(TokenType.Identifier))
      {
        return false;
      }

      if (!FULLNAME())
      {
        return false;
      }

      if (myCurrentToken.IsType(TokenType.Comma))
      {
        Advance();

        if (!ASSEMSPEC())
        {
          return false;
        }
      }

      return true;
    }

    private bool QUALIFIER()
    {
      if (!myCurrentToken.IsType(TokenType.QUALIFIER))
      {
        return true;
      }

      // Each later suffix wraps again, so the last suffix ends up outermost and "int*[]" becomes a
      // vector of a pointer to int.
      var newParsedName = new ParsedName
                            {
                              ElementType = myNameStack.Pop()
                            };
      myNameStack.Push(newParsedName);

      // A reference ends the chain: nothing after '&' is parsed here, so the callers reject input
      // such as "int&*".
      if (myCurrentToken.IsType(TokenType.Amperstand))
      {
        newParsedName.IsReference = true;
        Advance();
      }
      else if (myCurrentToken.IsType(TokenType.Astrix))
      {
        newParsedName.IsPointer = true;
        Advance();
        if (!QUALIFIER())
        {
          return false;
        }
      }
      else
      {
        if (!ARRAY())
        {
          return false;
        }

        if (!QUALIFIER())
        {
          return false;
        }
      }

      return true;
    }

    private bool ARRAY()
    {
      if (!myCurrentToken.IsType(TokenType.OpenSqBracket))
      {
        return false;
      }

      Advance();

      // "[*]" is a rank-1 array that is not a vector, "[]" is a vector, and "[,]" or more commas
      // give an array with the counted rank.
      if (myCurrentToken.IsType(TokenType.Astrix))
      {
        Context.Rank = 1;
        Context.IsArray = true;
        Context.IsVector = false;
        Advance();
      }
      else
      {
        uint rank = 1;
        if (!RANK(ref rank))
        {
          return false;
        }

        Context.IsArray = rank > 1;
        Context.IsVector = rank == 1;
        Context.Rank = rank;
      }

      // The closing bracket is consumed only when present; ARRAY succeeds either way.
      if (myCurrentToken.IsType(TokenType.CloseSqBracket))
      {
        Advance();
      }

      return true;
    }

    /// <summary>
    /// Adds one for each token that matches RANK, starting from the 1 passed in, so "[,,]" yields
    /// 3.
    /// </summary>
    private bool RANK(ref uint rank)
    {
      if (!myCurrentToken.IsType(TokenType.RANK))
      {
        return true;
      }

      Advance();

      rank++;

      if (!RANK(ref rank))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Only consumes the identifier; FULLNAME has already copied its value and range.
    /// </summary>
    private bool NAME()
    {
      if (!myCurrentToken.IsType(TokenType.Identifier))
      {
        return false;
      }

      Advance();

      return true;
    }

    #region Nested type: Lexer

    private class Lexer
    {
      /// <summary>
      /// These characters end a name unless escaped. '`' is absent, so "List`1" lexes as one
      /// identifier, and a backtick becomes its own token only when it starts one.
      /// </summary>
      private const string RESERVED_CHARS = ",[]&*\\";
      private readonly string myName;
      private TextRange myCurrValueRange = TextRange.InvalidRange;
      private TokenType myCurrentToken;
      private string myCurrValue;
      private int myItr;

      public Lexer(string name)
      {
        if (name == null)
        {
          throw new ArgumentNullException("name");
        }

        myName = name;
        myItr = 0;
        myCurrentToken = TokenType.Empty;
      }

      public Token NextToken()
      {
        // The last type is kept so that once End is returned, every later call returns End again.
        myCurrentToken = ReadToken();
        if (myCurrentToken == TokenType.Identifier)
        {
          return new NameToken(myCurrValue, myCurrValueRange);
        }

        return new Token(myCurrentToken);
      }

      private TokenType ReadToken()
      {
        myCurrValue = string.Empty;
        if (myCurrentToken == TokenType.End)
        {
          return TokenType.End;
        }

        //skip space
        while (myItr < myName.Length && char.IsWhiteSpace(myName[myItr]))
        {
          myItr++;
        }

        // A NUL character also ends the input, and any text after it is ignored.
        if (myItr == myName.Length || myName[myItr] == 0)
        {
          return TokenType.End;
        }

        char curr = myName[myItr];
        myItr++;
        switch (curr)
        {
          case ',':
            return TokenType.Comma;
          case '[':
            return TokenType.OpenSqBracket;
          case ']':
            return TokenType.CloseSqBracket;
          case '&':
            return TokenType.Amperstand;
          case '*':
            return TokenType.Astrix;
          case '`':
            return TokenType.Apostrof;
          default:
            break;
        }

        //assume that it is a name
        int startOffset = myItr - 1;
        int firstItr = startOffset;
        var sb = new StringBuilder();
        for (myItr = startOffset; myItr < myName.Length; myItr++)
        {
          curr = myName[myItr];
          // A backslash adds the next character literally, so "A\,B" is the single identifier
          // "A,B". The range covers the raw text, here 4 characters for a 3-character value.
          if (curr == '\\' && myItr < myName.Length - 1)
          {
            sb.Append(myName[myItr + 1]);
            myItr++;
          }
          else if (RESERVED_CHARS.IndexOf(curr) != -1 || char.IsWhiteSpace(curr))
          {
            break;
          }
          else
          {
            sb.Append(curr);
          }
        }

        myCurrValue = sb.ToString();
        myCurrValueRange = new TextRange(firstItr, myItr);
        return TokenType.Identifier;
      }
    }

    #endregion

    #region Nested type: ParsedName

    /// <summary>
    /// One tree node: either a named type with its generic arguments, or a qualifier wrapper made
    /// by the parameterless constructor, with an empty Name and an ElementType pointing to what it
    /// modifies.
    /// </summary>
    public class ParsedName
    {
      private readonly string myName;
      private readonly TextRange myNameRange;
      private readonly List<ParsedName> myGenericArgs = new List<ParsedName>();

      private string myFullName;
      private uint myRank;

      public ParsedName()
      {
        myName = string.Empty;
      }

      public ParsedName(string name, TextRange range)
      {
        myName = name;
        myNameRange = range;
      }

      //name
      public string Name
      {
        get { return myName; }
      }

      public TextRange NameRange
      {
        get { return myNameRange; }
      }

      public bool IsPointer { get; set; }

      public bool IsReference { get; set; }

      //[*] or [,] array
      public bool IsArray { get; set; }

      //[] array
      public bool IsVector { get; set; }

      //rank for [,,]
      public uint Rank
      {
        get { return myRank; }
        set { myRank = value; }
      }

      public ParsedName ElementType { get; set; }

      //all genrerics
      public List<ParsedName> GenericArgs
      {
        get { return myGenericArgs; }
      }

      //top-level assembly-qualified AssemblyName
      public string AssemblyName { get; set; }

      public TextRange AssemblyNameRange { get; set; }

      //whole assembly-qualifed name
      public string AssemblyFullName { get; set; }

      public TextRange AssemblyFullNameRange { get; set; }

      //formated full name (including generic and array decoration)
      public string FullName
      {
        get
        {
          // Computed once and cached, so flags or arguments changed after the first read are not
          // reflected. A wrapper prints its element's name and then its own suffix: a vector
          // around "List`1" with argument "int" gives "List`1<int>[]", rank 3 prints "[,,]", and
          // "[*]" prints as "[]".
          if (myFullName == null)
          {
            StringBuilder typeName = new StringBuilder();
            typeName.Append(ElementType != null ? ElementType.FullName : myName);

            if (myGenericArgs.Count != 0)
            {
              typeName.Append('<');
              for (int i = 0; i < myGenericArgs.Count; i++)
              {
                ParsedName genericArg = myGenericArgs[i];
                if (i > 0)
                {
                  typeName.Append(',');
                }

                typeName.Append(genericArg.FullName);
              }
              typeName.Append('>');
            }

            if (IsPointer)
            {
              typeName.Append('*');
            }

            if (IsReference)
            {
              typeName.Append('&');
            }

            // Both arrays and vectors add brackets; a vector, which has IsArray false, gets "[]".
            if (IsArray || IsVector)
            {
              typeName.Append('[');
              if (myRank > 1)
              {
                typeName.Append(',', (int)myRank - 1);
              }
              typeName.Append(']');
            }

            myFullName = typeName.ToString();
          }

          return myFullName;
        }
      }

      public override string ToString()
      {
        return "ParsedName:" + FullName;
      }
    }

    #endregion
  }
}
