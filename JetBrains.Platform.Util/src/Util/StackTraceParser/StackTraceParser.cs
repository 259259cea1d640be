/*
 * Turns the token stream of a StackTraceLexer into a node tree under one root covering the whole
 * buffer. Parse repeatedly tries a method call (a possibly qualified, possibly generic identifier
 * followed by a parenthesised parameter list), then a file path with optional line and column, and
 * otherwise copies the current token as plain text. Each sub-parser saves the lexer state first
 * and restores it when it fails, so a failed attempt consumes nothing and the next alternative
 * starts from the same token. Constructor flags decide whether paths become nodes and whether
 * invalid path characters end a path.
 */
using System.Globalization;
using System.Linq;

namespace JetBrains.Util.StackTraceParser
{
  public class StackTraceParser
  {
    readonly StackTraceLexer myLexer;
    /// <summary>
    /// Invalid path characters as one-character strings, so they can be searched for inside
    /// multi-character symbol tokens.
    /// </summary>
    readonly string[] myInvalidPathChars;
    readonly bool myCheckForInvalidChars;
    readonly bool myParsePath;
    CompositeNode myRootNode;

    public StackTraceParser(StackTraceLexer lexer)
    {
      myLexer = lexer;
      myInvalidPathChars = FileSystemDefinition.InvalidPathChars.Select(c => c.ToString(CultureInfo.InvariantCulture)).ToArray();
      myCheckForInvalidChars = true;
      myParsePath = true;
    }

    /// <summary>
    /// parsePath false switches to ParsePathFast, which steps over paths without building nodes;
    /// checkForInvalidChars false lets symbol tokens containing invalid path characters stay part
    /// of a path.
    /// </summary>
    public StackTraceParser(StackTraceLexer lexer, bool checkForInvalidChars, bool parsePath) : this(lexer)
    {
      myCheckForInvalidChars = checkForInvalidChars;
      myParsePath = parsePath;
    }

    public CompositeNode RootNode
    {
      get { return myRootNode; }
    }

    public void Parse()
    {
      myLexer.Start();

      // The root spans the full buffer; RootNode stays null until Parse has run.
      myRootNode = new CompositeNode(new TextRange(0, myLexer.Buffer.Length));

      while (myLexer.TokenType != null)
      {
        // A path is tried only when no method call starts at this token; when neither matches, the
        // token becomes a TextNode and the lexer moves on by one token.
        if (!ParseMethod(myRootNode) && !ParsePath(myRootNode))
        {
          myRootNode.AppendNode(new TextNode(new TextRange(myLexer.TokenStart, myLexer.TokenEnd), myLexer.TokenText));
          myLexer.Advance();
        }
      }
    }

    /// <summary>
    /// A method is an identifier directly followed by a parameter list; when the identifier parses
    /// but no list follows, the lexer goes back to before the identifier.
    /// </summary>
    bool ParseMethod(CompositeNode node)
    {
      var state = myLexer.SaveState();
      var id = ParseIdentifier();
      if (id == null)
        return false;

      var method = new MethodNode(id, id.Range);
      if (ParseParameters(method))
      {
        node.AppendNode(method);
        return true;
      }
      myLexer.RestoreState(state);
      return false;
    }

    static string CleanPath(string path)
    {
      // The accumulated path can contain whitespace tokens with line breaks; trimming happens
      // first, then the breaks are removed, so " C:\a\n b.cs" becomes "C:\a b.cs".
      return path.Trim().Replace("\n", "").Replace("\r", "");
    }

    bool ParsePath(CompositeNode parentNode)
    {
      // In fast mode the lexer moves past a path but no node is appended, so that text is absent
      // from the tree.
      if (!myParsePath)
        return ParsePathFast();

      return ParsePathSlow(parentNode);
    }

    /// <summary>
    /// A path starts with a word followed by a path separator; from then on each token's text is
    /// added until the next token starts a method call, is a symbol with an invalid path character,
    /// or is a colon or line-breaking whitespace after a short extension. Only that last case goes
    /// on to parse line and column.
    /// </summary>
    bool ParsePathSlow(CompositeNode parentNode)
    {
      if (!(myLexer.TokenType is WordTokenType))
        return false;
      var state = myLexer.SaveState();
      string path = string.Empty;
      path += myLexer.TokenText;
      myLexer.Advance();
      if (myLexer.TokenType == StackTokenTypes.PATH_SEPARATOR)
      {
        while (myLexer.TokenType != null)
        {
          path += myLexer.TokenText;
          myLexer.Advance();
          if (myLexer.TokenType is WordTokenType)
          {
            var saveState2 = myLexer.SaveState();
            // The method parse goes into a throwaway node and is undone whether or not it
            // succeeds; it only tests whether a call begins at this word, and if so the path ends
            // just before it.
            if (ParseMethod(new CompositeNode(TextRange.InvalidRange)))
            {
              myLexer.RestoreState(saveState2);
              var node = new PathNode(new TextRange(state.BufferStart, myLexer.TokenStart), CleanPath(path));
              parentNode.AppendNode(node);
              return true;
            }
          }
          if (myLexer.TokenType is SymbolTokenType)
          {
            string text = myLexer.TokenText;
            foreach (string invalidChar in myInvalidPathChars)
            {
              // With checking on, the first symbol whose text contains any invalid path character
              // ends the path before that symbol; with it off the loop adds the symbol and keeps
              // scanning.
              if (myCheckForInvalidChars && text.Contains(invalidChar))
              {
                var node = new PathNode(new TextRange(state.BufferStart, myLexer.TokenStart), CleanPath(path));
                parentNode.AppendNode(node);
                return true;
              }
            }
          }
          if (myLexer.TokenType == StackTokenTypes.PATH_SEPARATOR)
            continue;
          // && binds tighter than ||, so a colon always ends the path, while a line break ends it
          // only when the last dot is within the final three characters: "Foo.cs" (dot at 3 > 6-4)
          // qualifies, "Foo.cpp" (3 > 3 fails) does not, and scanning continues onto the next
          // line.
          if (myLexer.TokenType == StackTokenTypes.COLON ||
              myLexer.TokenType == StackTokenTypes.WHITESPACE && myLexer.TokenText.Contains("\n") && path.LastIndexOf('.') > path.Length - 4)
          {
            // The separator is consumed before the range is taken, so here the node's range
            // includes the colon or line break, unlike the other exits.
            myLexer.Advance();
            var node = new PathNode(new TextRange(state.BufferStart, myLexer.TokenStart), CleanPath(path));
            parentNode.AppendNode(node);
            ParseCoordinates(node);
            return true;
          }
        }
      }
      // Either no separator followed the first word or the tokens ran out before any ending was
      // found; rewinding lets the word become plain text.
      myLexer.RestoreState(state);
      return false;
    }

    /// <summary>
    /// Same shape as ParsePathSlow but builds nothing: any symbol token ends the path whatever the
    /// invalid-character setting, and any line-breaking whitespace ends it regardless of extension.
    /// </summary>
    bool ParsePathFast()
    {
      if (!(myLexer.TokenType is WordTokenType))
        return false;
      var state = myLexer.SaveState();
      myLexer.Advance();
      if (myLexer.TokenType == StackTokenTypes.PATH_SEPARATOR)
      {
        while (myLexer.TokenType != null)
        {
          myLexer.Advance();
          if (myLexer.TokenType is WordTokenType)
          {
            var saveState2 = myLexer.SaveState();
            if (ParseMethod(new CompositeNode(TextRange.InvalidRange)))
            {
              myLexer.RestoreState(saveState2);
              return true;
            }
          }
          if (myLexer.TokenType is SymbolTokenType)
            return true;
          if (myLexer.TokenType == StackTokenTypes.PATH_SEPARATOR)
            continue;
          if (myLexer.TokenType == StackTokenTypes.COLON ||
              myLexer.TokenType == StackTokenTypes.WHITESPACE && myLexer.TokenText.Contains("\n"))
          {
            myLexer.Advance();
            return true;
          }
        }
      }
      myLexer.RestoreState(state);
      return false;
    }

    /// <summary>
    /// Skips whitespace, any run of word tokens and more whitespace, then takes one integer; a
    /// missing number, or one too large for int.TryParse, rewinds the lexer and returns -1.
    /// </summary>
    int ParseCoordinate()
    {
      var state = myLexer.SaveState();
      SkipWhiteSpace();
      while (myLexer.TokenType is WordTokenType)
        myLexer.Advance();
      SkipWhiteSpace();
      int coordinate;
      if (myLexer.TokenType is NumberTokenType && int.TryParse(myLexer.TokenText, out coordinate))
      {
        myLexer.Advance();
        return coordinate;
      }
      myLexer.RestoreState(state);
      return -1;
    }

    /// <summary>
    /// A column is looked for only after a line was found; whatever is missing is left unset on the
    /// node.
    /// </summary>
    void ParseCoordinates(PathNode node)
    {
      int line = ParseCoordinate();
      if (line == -1)
        return;
      node.Line = line;
      int column = ParseCoordinate();
      if (column == -1)
        return;
      node.Column = column;
    }

    /// <summary>
    /// Accepts three forms: an IDENTIFIER with optional bracketed type arguments and an optional
    /// dotted continuation; a dot followed by ctor or cctor, giving ".ctor" or ".cctor"; and an
    /// angle-bracketed name. For a dotted name the returned node is the last segment, whose
    /// Qualifier chain leads back to the first. Any other start rewinds and returns null.
    /// </summary>
    IdentifierNode ParseIdentifier()
    {
      var state = myLexer.SaveState();
      if (myLexer.TokenType == StackTokenTypes.IDENTIFIER)
      {
        string id = myLexer.TokenText;
        myLexer.Advance();
        var identifier = new IdentifierNode(id, new TextRange(state.BufferStart, myLexer.TokenStart));
        // Type arguments such as "[T]" or "[K, V]" must each parse as an identifier; if one fails,
        // the lexer returns to the bracket and leaves it for the caller, which is how "[]" or
        // "[,]" after a parameter type reaches the rank parsing in ParseParameters.
        if (myLexer.TokenType == StackTokenTypes.LBRACKET)
        {
          var state2 = myLexer.SaveState();
          myLexer.Advance();
          System.Collections.Generic.List<IdentifierNode> typeParams = null;
          while (myLexer.TokenType != null)
          {
            var type = ParseIdentifier();
            if (type == null)
            {
              myLexer.RestoreState(state2);
              typeParams = null;
              break;
            }
            if (typeParams == null)
              typeParams = new System.Collections.Generic.List<IdentifierNode>();
            typeParams.Add(type);
            SkipWhiteSpace();
            if (myLexer.TokenType == StackTokenTypes.COMMA)
              myLexer.Advance();
            else if (myLexer.TokenType == StackTokenTypes.RBRACKET)
              break;
            SkipWhiteSpace();
          }
          if (typeParams != null)
          {
            // Normally the lexer sits on the closing bracket here, and this steps past it; the
            // identifier's range was fixed earlier and does not include the type arguments.
            myLexer.Advance();
            identifier.TypeParameters = typeParams;
          }
        }
        if (myLexer.TokenType == StackTokenTypes.DOT)
        {
          myLexer.Advance();
          return ProcessQualifiee(identifier);
        }
        return identifier;
      }
      if (myLexer.TokenType == StackTokenTypes.DOT)
      {
        myLexer.Advance();
        if (myLexer.TokenType == StackTokenTypes.IDENTIFIER)
        {
          string id = myLexer.TokenText;
          myLexer.Advance();
          if (id == "ctor" || id == "cctor")
            return new IdentifierNode("." + id, new TextRange(state.BufferStart, myLexer.TokenStart));
        }
        myLexer.RestoreState(state);
        return null;
      }
      // Accepts "<Foo>" with an optional trailing name, a dotted "<.Foo>", and "<>Foo"; an
      // unclosed bracket, or "<>" with no name after it, sets name to null and rewinds.
      if (myLexer.TokenType == StackTokenTypes.LANGLE)
      {
        var name = new System.Text.StringBuilder();
        name.Append(myLexer.TokenText);

        myLexer.Advance();
        
        // ".ctor"
        if (myLexer.TokenType == StackTokenTypes.DOT)
        {
          name.Append(myLexer.TokenText);
          myLexer.Advance();
        }

        if (myLexer.TokenType == StackTokenTypes.IDENTIFIER)
        {
          name.Append(myLexer.TokenText);
          myLexer.Advance();

          if (myLexer.TokenType == StackTokenTypes.RANGLE)
          {
            name.Append(myLexer.TokenText);

            myLexer.Advance();
            if (myLexer.TokenType == StackTokenTypes.IDENTIFIER)
            {
              name.Append(myLexer.TokenText);
              myLexer.Advance();
            }
          }
          else
            name = null;
        }
        else if (myLexer.TokenType == StackTokenTypes.RANGLE)
        {
          name.Append(myLexer.TokenText);
          myLexer.Advance();
          if (myLexer.TokenType == StackTokenTypes.IDENTIFIER)
          {
            name.Append(myLexer.TokenText);
            myLexer.Advance();
          }
          else
            name = null;
        }
        else
          name = null;

        if (name != null)
        {
          var identifier = new IdentifierNode(name.ToString(), new TextRange(state.BufferStart, myLexer.TokenStart));
          if (myLexer.TokenType == StackTokenTypes.DOT)
          {
            myLexer.Advance();
            return ProcessQualifiee(identifier);
          }
          return identifier;
        }
        myLexer.RestoreState(state);
        return null;
      }
      myLexer.RestoreState(state);
      return null;
    }

    /// <summary>
    /// Parses what follows a dot and attaches current as the qualifier of the outermost segment of
    /// that result: for "A.B.C" the result is C with Qualifier B, and B's Qualifier is A. If
    /// nothing parses after the dot, the dot stays consumed and current is returned as is.
    /// </summary>
    IdentifierNode ProcessQualifiee(IdentifierNode current)
    {
      var state = myLexer.SaveState();
      var key = ParseIdentifier();
      if (key == null)
      {
        myLexer.RestoreState(state);
        return current;
      }

      var identifierNode = key;
      while (identifierNode.Qualifier != null)
        identifierNode = identifierNode.Qualifier;
      identifierNode.Qualifier = current;
      return key;
    }

    /// <summary>
    /// Reads "(type name = value, ...)" where each part after the type is optional; on the closing
    /// parenthesis the collected parameters go into a ParameterListNode that spans from the opening
    /// parenthesis up to, but not including, the closing one. Any parameter that fails to parse
    /// rewinds to the opening parenthesis and returns false, so the identifier before it is not
    /// taken as a method.
    /// </summary>
    bool ParseParameters(MethodNode node)
    {
      if (myLexer.TokenType != StackTokenTypes.LPARENTH)
        return false;
      var list = new System.Collections.Generic.List<ParameterNode>();
      var saveState = myLexer.SaveState();
      myLexer.Advance();
      while (myLexer.TokenType != null)
      {
        if (myLexer.TokenType == StackTokenTypes.RPARENTH)
        {
          node.ParameterList = new ParameterListNode(new TextRange(saveState.BufferStart, myLexer.TokenStart));
          foreach (var parameterNode in list)
            node.ParameterList.AppendNode(parameterNode);
          myLexer.Advance();
          return true;
        }
        if (myLexer.TokenType == StackTokenTypes.COMMA)
          myLexer.Advance();
        SkipWhiteSpace();
        int tokenStart = myLexer.TokenStart;
        {
          var type = ParseIdentifier();
          if (type == null)
            break;
          var parameterKind = ParameterKind.ByVal;
          // An unqualified "ref" or "out" is a modifier rather than the type: "ref Int32 x"
          // becomes a ByRef parameter of type Int32 named x.
          if (type.Qualifier == null && (type.Name == "ref" || type.Name == "out"))
          {
            SkipWhiteSpace();
            type = ParseIdentifier();
            if (type == null)
              break;
            parameterKind = ParameterKind.ByRef;
          }
          // A trailing & also marks by-reference and * a pointer, as in "Int32&" or "Byte*".
          if (myLexer.TokenType == StackTokenTypes.AMPERSAND)
          {
            parameterKind = ParameterKind.ByRef;
            myLexer.Advance();
          }
          else if (myLexer.TokenType == StackTokenTypes.ASTERISK)
          {
            parameterKind = ParameterKind.Pointer;
            myLexer.Advance();
          }
          int rank = 0;
          // The rank counts dimensions: "[]" gives 1, "[,]" 2 and "[,,]" 3; a bracket not closed
          // right after its commas fails the whole list.
          if (myLexer.TokenType == StackTokenTypes.LBRACKET)
          {
            myLexer.Advance();
            ++rank;
            while (myLexer.TokenType == StackTokenTypes.COMMA)
            {
              ++rank;
              myLexer.Advance();
            }
            if (myLexer.TokenType != StackTokenTypes.RBRACKET)
            {
              myLexer.RestoreState(saveState);
              return false;
            }
            myLexer.Advance();
          }
          SkipWhiteSpace();
          // A default value may follow the type directly or come after the name; it is looked for
          // after the name only when none came first.
          var parameterValue = ParseParameterValue();
          // The parameter ends here without a name, as in "(Int32, String)".
          if (myLexer.TokenType == StackTokenTypes.COMMA || myLexer.TokenType == StackTokenTypes.RPARENTH)
          {
            list.Add(new ParameterNode(new TextRange(tokenStart, myLexer.TokenStart), type, null, parameterKind, rank, parameterValue));
          }
          else
          {
            var name = ParseIdentifier();
            if (name == null)
              break;
            SkipWhiteSpace();
            if (parameterValue == null)
              parameterValue = ParseParameterValue();
            if (myLexer.TokenType == StackTokenTypes.COMMA || myLexer.TokenType == StackTokenTypes.RPARENTH)
              list.Add(new ParameterNode(new TextRange(tokenStart, myLexer.TokenStart), type, name, parameterKind, rank, parameterValue));
          }
        }
      }
      myLexer.RestoreState(saveState);
      return false;
    }

    void SkipWhiteSpace()
    {
      while (myLexer.TokenType == StackTokenTypes.WHITESPACE)
        myLexer.Advance();
    }

    /// <summary>
    /// After "=" this accepts a quoted string, a number, or a brace group whose nested braces are
    /// counted, so "{a {b} c}" ends at the brace that brings depth back to 0; the node starts at
    /// the value, not at "=". Anything else, or a brace group left open, rewinds to before "=" and
    /// returns null.
    /// </summary>
    TextNode ParseParameterValue()
    {
      var state = myLexer.SaveState();
      if (myLexer.TokenType == StackTokenTypes.EQUALS)
      {
        myLexer.Advance();
        SkipWhiteSpace();
        var str = ParseStringConstant();
        if (str != null)
          return str;
        var num = ParseNumericConstant();
        if (num != null)
          return num;
        int start = myLexer.TokenStart;
        if (myLexer.TokenType == StackTokenTypes.LBRACE)
        {
          int depth = 1;
          while (true)
          {
            myLexer.Advance();
            if (myLexer.TokenType == null)
              break;
            if (myLexer.TokenType == StackTokenTypes.LBRACE)
              ++depth;
            // --depth runs only for a closing brace, because && short-circuits.
            if (myLexer.TokenType == StackTokenTypes.RBRACE && --depth <= 0)
            {
              myLexer.Advance();
              var range = new TextRange(start, myLexer.TokenStart).Normalized();
              if (range.IsValid)
                return new TextNode(range, myLexer.Buffer.GetText(range));
            }
          }
        }
      }
      myLexer.RestoreState(state);
      return null;
    }

    /// <summary>
    /// Takes everything from an opening quote token to the next quote token, so the node text keeps
    /// both quotes; with no closing quote it rewinds and returns null.
    /// </summary>
    TextNode ParseStringConstant()
    {
      var state = myLexer.SaveState();
      if (myLexer.TokenType == StackTokenTypes.QUOTATION)
      {
        while (true)
        {
          myLexer.Advance();
          if (myLexer.TokenType == null)
            break;
          if (myLexer.TokenType == StackTokenTypes.QUOTATION)
          {
            myLexer.Advance();
            var range = new TextRange(state.BufferStart, myLexer.TokenStart).Normalized();
            if (range.IsValid)
              return new TextNode(range, myLexer.Buffer.GetText(range));
          }
        }
      }
      myLexer.RestoreState(state);
      return null;
    }

    /// <summary>
    /// Accepts an optional minus, digits, and optionally one dot followed by digits, such as "42"
    /// or "-1.5"; a number followed by a dot without digits, like "3.", fails and rewinds.
    /// </summary>
    TextNode ParseNumericConstant()
    {
      var state = myLexer.SaveState();
      if (myLexer.TokenType == StackTokenTypes.MINUS)
        myLexer.Advance();
      if (myLexer.TokenType == StackTokenTypes.NUMBER)
      {
        myLexer.Advance();
        if (myLexer.TokenType == StackTokenTypes.DOT)
        {
          myLexer.Advance();
          if (myLexer.TokenType == StackTokenTypes.NUMBER)
          {
            myLexer.Advance();
            var node = CreateNonEmptyTextNode(state.BufferStart, myLexer.TokenStart);
            if (node != null)
              return node;
          }
        }
        else
        {
          var node = CreateNonEmptyTextNode(state.BufferStart, myLexer.TokenStart);
          if (node != null)
            return node;
        }
      }
      myLexer.RestoreState(state);
      return null;
    }

    /// <summary>
    /// Returns null for an invalid or empty range so that callers fall through to their rewind.
    /// </summary>
    TextNode CreateNonEmptyTextNode(int start, int end)
    {
      var range = new TextRange(start, end).Normalized();
      if (!range.IsValid || range.IsEmpty)
        return null;
      return new TextNode(range, myLexer.Buffer.GetText(range));
    }
  }
}
