/*
 * Builds and emits CodeDOM trees, and walks a type declaration to collect the names of the types
 * it refers to. Small factories create a null-argument guard statement and globally qualified type
 * references. WriteCodeToFile opens the target file's stream and hands it to a helper that picks
 * the CodeDOM language from the file extension and writes the generated source.
 * CodeDomWalker.GetTypes descends through base types, attributes, members, type parameters,
 * statements and expressions; each level delegates to the next and appends type-name strings to
 * its own fresh list, and nested type declarations recurse back into GetTypes. The result is not
 * de-duplicated, and any node kind the walker does not recognize throws InvalidOperationException.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
namespace JetBrains.Util
{
  public static class CodeDomEx
  {
    /// <summary>
    /// Builds a guard meant for the top of a generated method body: if the named argument is null,
    /// throw ArgumentNullException. The same name is used twice, once as the argument reference and
    /// once as the string literal passed to the exception, so "value" yields a check on argument
    /// value that throws with "value".
    /// </summary>
    [NotNull]
    public static CodeConditionStatement ArgumentNullException([NotNull] string sParameterName)
    {
      if (sParameterName == null)
        throw new ArgumentNullException("sParameterName");

      // IdentityEquality against a null primitive is emitted as "==" in C# and "Is" in VB, so the
      // check is language neutral.
      return
        new CodeConditionStatement(
          new CodeBinaryOperatorExpression(new CodeArgumentReferenceExpression(sParameterName), CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
          new CodeThrowExceptionStatement(
            new CodeObjectCreateExpression(typeof(ArgumentNullException), new CodePrimitiveExpression(sParameterName))));
    }


    /// <summary>
    /// GlobalReference makes generators emit the name with the global namespace qualifier (global::
    /// in C#), so a same-named type or namespace in the consuming code cannot capture the
    /// reference.
    /// </summary>
    [NotNull]
    public static CodeTypeReference MakeTypeReference([NotNull] this Type type)
    {
      if (type == null)
        throw new ArgumentNullException("type");

      return new CodeTypeReference(type) {Options = CodeTypeReferenceOptions.GlobalReference};
    }


    /// <summary>
    /// Convenience overload that forwards typeof(TType) to the Type overload, so it gets the same
    /// global qualification.
    /// </summary>
    [NotNull]
    public static CodeTypeReference MakeTypeReference<TType>()
    {
      return MakeTypeReference(typeof (TType));
    }


    /// <summary>
    /// The string is used as given, and GlobalReference prefixes it with the global qualifier, so
    /// it must be fully qualified; a name relative to some namespace would not resolve.
    /// </summary>
    [NotNull]
    public static CodeTypeReference MakeTypeReference([NotNull] string sFullyQualifiedName)
    {
      if (sFullyQualifiedName == null)
        throw new ArgumentNullException("sFullyQualifiedName");

      return new CodeTypeReference(sFullyQualifiedName) {Options = CodeTypeReferenceOptions.GlobalReference};
    }


    /// <summary>
    /// The output language is inferred from the file extension, for example ".cs" or ".vb", so
    /// filepath decides both where the code goes and how it is rendered.
    /// </summary>
    public static void WriteCodeToFile([NotNull] CodeCompileUnit code, [NotNull] FileSystemPath filepath)
    {
      if (code == null)
        throw new ArgumentNullException("code");
      if (filepath == null)
        throw new ArgumentNullException("filepath");

      // filepath is passed along as well as the stream because the helper needs its extension to
      // choose the provider.
      filepath.WriteStream(stream => WriteCodeToFile_Stream(code, filepath, stream));
    }


    /// <summary>
    /// Fails with InvalidOperationException before writing anything if the path has no extension.
    /// An extension with no registered CodeDOM provider makes the framework lookup below throw
    /// instead.
    /// </summary>
    private static void WriteCodeToFile_Stream([NotNull] CodeCompileUnit code, [NotNull] FileSystemPath filepath, [NotNull] Stream stream)
    {
      if (code == null)
        throw new ArgumentNullException("code");
      if (filepath == null)
        throw new ArgumentNullException("filepath");
      if (stream == null)
        throw new ArgumentNullException("stream");

      string sExtensionWithDot = filepath.ExtensionWithDot;
      if (string.IsNullOrEmpty(sExtensionWithDot))
        throw new InvalidOperationException(string.Format("The output file “{0}” does not have an extension. The language could not be determined.", filepath));

      String sLanguage = CodeDomProvider.GetLanguageFromExtension(sExtensionWithDot);
      using (CodeDomProvider provider = CodeDomProvider.CreateProvider(sLanguage))
      {
        // UTF8Encoding(true) writes a byte order mark at the start of the file. Disposing this
        // writer also closes the stream handed in by WriteStream.
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true)))
        {
          // The "C" bracing style puts opening braces on their own line, members are indented with
          // tabs and separated by blank lines, else starts on a new line, and VerbatimOrder false
          // lets the generator group members by kind instead of keeping insertion order.
          provider.CreateGenerator(writer).GenerateCodeFromCompileUnit(code, writer, new CodeGeneratorOptions
          {
            BlankLinesBetweenMembers = true,
            BracingStyle = "C",
            ElseOnClosing = false,
            IndentString = "\t",
            VerbatimOrder = false,
          });
        }
      }
    }

    /// <summary>
    /// Read-only traversal that returns referenced type names as the raw BaseType strings stored in
    /// each CodeTypeReference. It does not resolve or reformat them.
    /// </summary>
    public static class CodeDomWalker
    {
      /// <summary>
      /// Collects from the declaration's base types, custom attributes, members (recursing into
      /// nested types) and type-parameter constraints. A null declaration yields an empty sequence
      /// rather than throwing.
      /// </summary>
      public static IEnumerable<string> GetTypes(CodeTypeDeclaration codefile)
      {
        if (codefile == null)
          return Enumerable.Empty<string>();

        List<string> retval = new List<string>();

        // These local delegates append into retval. FParams sends each parameter through the
        // expression walker, which handles a CodeParameterDeclarationExpression's type and
        // attributes.
        Action<CodeTypeReference> FType = delegate(CodeTypeReference type) { retval.AddRange(GetTypes_TypeReference(type)); };
        Action<CodeExpression> FExpr = delegate(CodeExpression item) { retval.AddRange(GetTypes_Expression(item)); };
        Action<CodeParameterDeclarationExpressionCollection> FParams = delegate(CodeParameterDeclarationExpressionCollection coll) { coll.Cast<CodeParameterDeclarationExpression>().ForEach(expression => FExpr(expression)); };

        retval.AddRange(codefile.BaseTypes.Cast<CodeTypeReference>().SelectMany(type => GetTypes_TypeReference(type)));
        retval.AddRange(GetTypes_CustomAttributes(codefile.CustomAttributes));
        retval.AddRange(codefile.Members.Cast<CodeTypeMember>().SelectMany(member => GetTypes_Member(member)));
        foreach (CodeTypeParameter tp in codefile.TypeParameters)
          retval.AddRange(GetTypes_TypeParameter(tp));

        // A CodeTypeDelegate keeps its signature in Parameters and ReturnType rather than in
        // Members, so those have to be walked separately here.
        CodeTypeDelegate codedelegate = codefile as CodeTypeDelegate;
        if (codedelegate != null)
        {
          FParams(codedelegate.Parameters);
          FType(codedelegate.ReturnType);
        }

        return retval;
      }

      /// <summary>
      /// For each attribute this yields the attribute type plus any types used in its argument
      /// values; for example, an argument typeof(X) contributes X through the expression walker.
      /// </summary>
      [Pure]
      private static IEnumerable<string> GetTypes_CustomAttributes(CodeAttributeDeclarationCollection codeattrs)
      {
        // Returning early skips allocating a list for the common case of no attributes.
        if (codeattrs.Count == 0)
          return Enumerable.Empty<string>();

        List<string> retval = new List<string>();
        foreach (CodeAttributeDeclaration decl in codeattrs)
        {
          retval.AddRange(GetTypes_TypeReference(decl.AttributeType));
          retval.AddRange(decl.Arguments.Cast<CodeAttributeArgument>().SelectMany(argument => GetTypes_Expression(argument.Value)));
        }
        return retval;
      }

      /// <summary>
      /// Expression nodes that carry a CodeTypeReference contribute it. Container nodes recurse
      /// into their child expressions. Leaf nodes such as argument, variable, this, base and
      /// primitive references contribute nothing. A new CodeDOM expression kind has to be added to
      /// this chain, because the final else throws.
      /// </summary>
      [Pure]
      private static IEnumerable<string> GetTypes_Expression(CodeExpression expr)
      {
        // Optional children such as SizeExpression, TargetObject or an absent initializer arrive
        // here as null and yield nothing.
        if (expr == null)
          return Enumerable.Empty<string>();

        List<string> retval = new List<string>();

        Action<CodeTypeReference> FType = delegate(CodeTypeReference type) { retval.AddRange(GetTypes_TypeReference(type)); };
        Action<CodeTypeReferenceCollection> FType_Coll = delegate(CodeTypeReferenceCollection types) { retval.AddRange(types.Cast<CodeTypeReference>().SelectMany(type => GetTypes_TypeReference(type))); };
        Action<CodeExpression> FExpr = delegate(CodeExpression item) { retval.AddRange(GetTypes_Expression(item)); };
        Action<CodeExpressionCollection> FExpr_Coll = delegate(CodeExpressionCollection collection) { retval.AddRange(collection.Cast<CodeExpression>().SelectMany(item => GetTypes_Expression(item))); };

        if (expr is CodeArgumentReferenceExpression)
        {
          // no types
        }
        else if (expr is CodeArrayCreateExpression)
        {
          var castexpr = (CodeArrayCreateExpression)expr;
          FType(castexpr.CreateType);
          FExpr(castexpr.SizeExpression);
          FExpr_Coll(castexpr.Initializers);
        }
        else if (expr is CodeArrayIndexerExpression)
        {
          var castexpr = (CodeArrayIndexerExpression)expr;
          FExpr(castexpr.TargetObject);
          FExpr_Coll(castexpr.Indices);
        }
        else if (expr is CodeBaseReferenceExpression)
        {
          // no types
        }
        else if (expr is CodeBinaryOperatorExpression)
        {
          var castexpr = (CodeBinaryOperatorExpression)expr;
          FExpr(castexpr.Left);
          FExpr(castexpr.Right);
        }
        else if (expr is CodeCastExpression)
        {
          var castexpr = (CodeCastExpression)expr;
          FType(castexpr.TargetType);
          FExpr(castexpr.Expression);
        }
        else if (expr is CodeDefaultValueExpression)
        {
          var castexpr = (CodeDefaultValueExpression)expr;
          FType(castexpr.Type);
        }
        else if (expr is CodeDelegateCreateExpression)
        {
          var castexpr = (CodeDelegateCreateExpression)expr;
          FType(castexpr.DelegateType);
          FExpr(castexpr.TargetObject);
        }
        else if (expr is CodeDelegateInvokeExpression)
        {
          var castexpr = (CodeDelegateInvokeExpression)expr;
          FExpr(castexpr.TargetObject);
          FExpr_Coll(castexpr.Parameters);
        }
        else if (expr is CodeDirectionExpression)
        {
          var castexpr = (CodeDirectionExpression)expr;
          FExpr(castexpr.Expression);
        }
        else if (expr is CodeEventReferenceExpression)
        {
          var castexpr = (CodeEventReferenceExpression)expr;
          FExpr(castexpr.TargetObject);
        }
        else if (expr is CodeFieldReferenceExpression)
        {
          var castexpr = (CodeFieldReferenceExpression)expr;
          FExpr(castexpr.TargetObject);
        }
        else if (expr is CodeIndexerExpression)
        {
          var castexpr = (CodeIndexerExpression)expr;
          FExpr(castexpr.TargetObject);
          FExpr_Coll(castexpr.Indices);
        }
        else if (expr is CodeMethodInvokeExpression)
        {
          // Method is a CodeMethodReferenceExpression, so passing it to FExpr reaches the branch
          // below and picks up both its target object and any explicit generic arguments.
          CodeMethodInvokeExpression castexpr = (CodeMethodInvokeExpression)expr;
          FExpr(castexpr.Method);
          FExpr_Coll(castexpr.Parameters);
        }
        else if (expr is CodeMethodReferenceExpression)
        {
          CodeMethodReferenceExpression castexpr = (CodeMethodReferenceExpression)expr;
          FExpr(castexpr.TargetObject);
          // TypeArguments holds explicit generic method arguments; a call like Foo<Bar>()
          // contributes Bar.
          FType_Coll(castexpr.TypeArguments);
        }
        else if (expr is CodeObjectCreateExpression)
        {
          CodeObjectCreateExpression castexpr = (CodeObjectCreateExpression)expr;
          FType(castexpr.CreateType);
          FExpr_Coll(castexpr.Parameters);
        }
        else if (expr is CodeParameterDeclarationExpression)
        {
          // Parameter declarations reach this method through the FParams delegates of members and
          // delegates, so both the parameter type and its attributes are collected here.
          CodeParameterDeclarationExpression castexpr = (CodeParameterDeclarationExpression)expr;
          FType(castexpr.Type);
          retval.AddRange(GetTypes_CustomAttributes(castexpr.CustomAttributes));
        }
        else if (expr is CodePrimitiveExpression)
        {
          // no types
        }
        else if (expr is CodePropertyReferenceExpression)
        {
          var castexpr = (CodePropertyReferenceExpression)expr;
          FExpr(castexpr.TargetObject);
        }
        else if (expr is CodePropertySetValueReferenceExpression)
        {
          // no types
        }
        else if (expr is CodeSnippetExpression)
        {
          // no types
        }
        else if (expr is CodeThisReferenceExpression)
        {
          // no types
        }
        else if (expr is CodeTypeOfExpression)
        {
          var castexpr = (CodeTypeOfExpression)expr;
          FType(castexpr.Type);
        }
        else if (expr is CodeTypeReferenceExpression)
        {
          // This node is the target for static member access; in Console.WriteLine, the reference
          // to Console is collected here.
          var castexpr = (CodeTypeReferenceExpression)expr;
          FType(castexpr.Type);
        }
        else if (expr is CodeVariableReferenceExpression)
        {
          // no types
        }
        else
          throw new InvalidOperationException(string.Format("Unexpected expression type {0}.", expr.GetType().Name));

        return retval;
      }

      /// <summary>
      /// Every member contributes its custom attributes first, and then the fields specific to its
      /// kind. CodeConstructor and other subclasses of CodeMemberMethod go through the method
      /// branch. Unlike the other walkers, this one takes no null input, because members come
      /// straight out of a Members collection.
      /// </summary>
      [Pure]
      private static IEnumerable<string> GetTypes_Member(CodeTypeMember m)
      {
        List<string> retval = new List<string>();

        Action<CodeTypeReference> FType = delegate(CodeTypeReference type) { retval.AddRange(GetTypes_TypeReference(type)); };
        Action<CodeTypeReferenceCollection> FType_Coll = delegate(CodeTypeReferenceCollection types) { retval.AddRange(types.Cast<CodeTypeReference>().SelectMany(type => GetTypes_TypeReference(type))); };
        Action<CodeExpression> FExpr = delegate(CodeExpression item) { retval.AddRange(GetTypes_Expression(item)); };
        Action<CodeExpressionCollection> FExpr_Coll = delegate(CodeExpressionCollection collection) { retval.AddRange(collection.Cast<CodeExpression>().SelectMany(item => GetTypes_Expression(item))); };
        Action<CodeStatementCollection> FStat_Coll = delegate(CodeStatementCollection coll) { retval.AddRange(coll.Cast<CodeStatement>().SelectMany(item => GetTypes_Statement(item))); };
        Action<CodeParameterDeclarationExpressionCollection> FParams = delegate(CodeParameterDeclarationExpressionCollection coll) { coll.Cast<CodeParameterDeclarationExpression>().ForEach(expression => FExpr(expression)); };

        retval.AddRange(GetTypes_CustomAttributes(m.CustomAttributes));

        if (m is CodeMemberEvent)
        {
          CodeMemberEvent castm = (CodeMemberEvent)m;
          FType(castm.Type);
          // PrivateImplementationType is set for explicit interface implementations and is
          // otherwise null, which GetTypes_TypeReference turns into nothing.
          FType(castm.PrivateImplementationType);
          FType_Coll(castm.ImplementationTypes);
        }
        else if (m is CodeMemberField)
        {
          var castm = (CodeMemberField)m;
          FType(castm.Type);
          FExpr(castm.InitExpression);
        }
        else if (m is CodeMemberMethod)
        {
          CodeMemberMethod castm = (CodeMemberMethod)m;
          FType(castm.ReturnType);
          FType(castm.PrivateImplementationType);
          FType_Coll(castm.ImplementationTypes);
          FParams(castm.Parameters);
          retval.AddRange(GetTypes_CustomAttributes(castm.ReturnTypeCustomAttributes));
          retval.AddRange(castm.TypeParameters.Cast<CodeTypeParameter>().SelectMany(tp => GetTypes_TypeParameter(tp)));
          FStat_Coll(castm.Statements);

          // Base and chained constructor calls live outside Statements; for example, ": base(new
          // Foo())" contributes Foo only through this branch.
          if (castm is CodeConstructor)
          {
            CodeConstructor castconstr = (CodeConstructor)castm;
            FExpr_Coll(castconstr.BaseConstructorArgs);
            FExpr_Coll(castconstr.ChainedConstructorArgs);
          }
        }
        else if (m is CodeMemberProperty)
        {
          CodeMemberProperty castm = (CodeMemberProperty)m;
          FStat_Coll(castm.GetStatements);
          FType_Coll(castm.ImplementationTypes);
          FParams(castm.Parameters);
          FType(castm.PrivateImplementationType);
          FStat_Coll(castm.SetStatements);
          FType(castm.Type);
        }
        else if (m is CodeSnippetTypeMember)
        {
          // no types
        }
        else if (m is CodeTypeDeclaration)
          retval.AddRange(GetTypes((CodeTypeDeclaration)m));
        else
          throw new InvalidOperationException(string.Format("Unexpected member type {0}.", m.GetType().Name));

        return retval;
      }

      /// <summary>
      /// Walks one statement and all statements nested inside it. Comment, goto and snippet
      /// statements contribute nothing, and any other unlisted statement kind throws.
      /// </summary>
      [Pure]
      private static IEnumerable<string> GetTypes_Statement(CodeStatement st)
      {
        // The init and increment statements of a loop may be absent, and they reach this method as
        // null through FStat.
        if (st == null)
          return Enumerable.Empty<string>();

        List<string> retval = new List<string>();

        Action<CodeTypeReference> FType = delegate(CodeTypeReference type) { retval.AddRange(GetTypes_TypeReference(type)); };
        Action<CodeExpression> FExpr = delegate(CodeExpression item) { retval.AddRange(GetTypes_Expression(item)); };
        Action<CodeStatement> FStat = delegate(CodeStatement statement) { retval.AddRange(GetTypes_Statement(statement)); };
        Action<CodeStatementCollection> FStat_Coll = delegate(CodeStatementCollection coll) { retval.AddRange(coll.Cast<CodeStatement>().SelectMany(item => GetTypes_Statement(item))); };

        if (st is CodeAssignStatement)
        {
          CodeAssignStatement castst = (CodeAssignStatement)st;
          FExpr(castst.Left);
          FExpr(castst.Right);
        }
        else if (st is CodeAttachEventStatement)
        {
          CodeAttachEventStatement castst = (CodeAttachEventStatement)st;
          FExpr(castst.Event);
          FExpr(castst.Listener);
        }
        else if (st is CodeCommentStatement)
        {
          // no types
        }
        else if (st is CodeConditionStatement)
        {
          CodeConditionStatement castst = (CodeConditionStatement)st;
          FExpr(castst.Condition);
          FStat_Coll(castst.FalseStatements);
          FStat_Coll(castst.TrueStatements);
        }
        else if (st is CodeExpressionStatement)
        {
          CodeExpressionStatement castst = (CodeExpressionStatement)st;
          FExpr(castst.Expression);
        }
        else if (st is CodeGotoStatement)
        {
          // no types
        }
        else if (st is CodeIterationStatement)
        {
          // For a for-loop, the init and increment are single statements rather than collections,
          // so they go through FStat instead of FStat_Coll.
          CodeIterationStatement castst = (CodeIterationStatement)st;
          FStat(castst.IncrementStatement);
          FStat(castst.InitStatement);
          FStat_Coll(castst.Statements);
          FExpr(castst.TestExpression);
        }
        else if (st is CodeLabeledStatement)
        {
          CodeLabeledStatement castst = (CodeLabeledStatement)st;
          FStat(castst.Statement);
        }
        else if (st is CodeMethodReturnStatement)
        {
          CodeMethodReturnStatement castst = (CodeMethodReturnStatement)st;
          FExpr(castst.Expression);
        }
        else if (st is CodeRemoveEventStatement)
        {
          CodeRemoveEventStatement castst = (CodeRemoveEventStatement)st;
          FExpr(castst.Event);
          FExpr(castst.Listener);
        }
        else if (st is CodeSnippetStatement)
        {
          // no types
        }
        else if (st is CodeThrowExceptionStatement)
        {
          CodeThrowExceptionStatement castst = (CodeThrowExceptionStatement)st;
          FExpr(castst.ToThrow);
        }
        else if (st is CodeTryCatchFinallyStatement)
        {
          CodeTryCatchFinallyStatement castst = (CodeTryCatchFinallyStatement)st;
          FStat_Coll(castst.FinallyStatements);
          FStat_Coll(castst.TryStatements);
          // Each catch clause adds its exception type and then walks its body.
          foreach (CodeCatchClause clause in castst.CatchClauses)
          {
            FType(clause.CatchExceptionType);
            FStat_Coll(clause.Statements);
          }
        }
        else if (st is CodeVariableDeclarationStatement)
        {
          // A local declaration contributes its declared type and any types used in its
          // initializer, such as in "Foo x = new Bar();".
          CodeVariableDeclarationStatement castst = (CodeVariableDeclarationStatement)st;
          FType(castst.Type);
          FExpr(castst.InitExpression);
        }
        else
          throw new InvalidOperationException(string.Format("Unexpected statement type {0}.", st.GetType().Name));

        return retval;
      }

      /// <summary>
      /// Collects the types named in the parameter's constraints (for example "where T : IFoo"
      /// yields IFoo) and in its attributes.
      /// </summary>
      [Pure]
      private static IEnumerable<string> GetTypes_TypeParameter(CodeTypeParameter tp)
      {
        if (tp == null)
          return Enumerable.Empty<string>();

        List<string> retval = new List<string>();

        retval.AddRange(GetTypes_CustomAttributes(tp.CustomAttributes));
        retval.AddRange(tp.Constraints.Cast<CodeTypeReference>().SelectMany(tpconstraint => GetTypes_TypeReference(tpconstraint)));

        return retval;
      }

      /// <summary>
      /// For array references, ArrayElementType links to the element reference, so the recursion
      /// follows the chain down to the innermost element. It returns those names together with this
      /// reference's own BaseType when both are present.
      /// </summary>
      private static IEnumerable<string> GetTypes_TypeReference([CanBeNull] CodeTypeReference typeref)
      {
        if (typeref == null)
          return Enumerable.Empty<string>();

        if (typeref.BaseType != null && typeref.ArrayElementType != null)
          return CollectionUtil.Concat(GetTypes_TypeReference(typeref.ArrayElementType), typeref.BaseType);
        if (typeref.ArrayElementType != null)
          return GetTypes_TypeReference(typeref.ArrayElementType);
        if (typeref.BaseType != null)
          return new[] {typeref.BaseType};
        return Enumerable.Empty<string>();
      }
    }
  }
}
