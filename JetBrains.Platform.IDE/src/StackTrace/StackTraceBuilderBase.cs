/*
 * Base visitor that turns a parsed stack trace into markup, leaving the actual output format to
 * subclasses through abstract append, colorize and link hooks. Method names, types and parameters
 * are wrapped in fixed color scopes, while spaces and angle brackets are emitted as HTML entities.
 * File paths that resolve to solution project files become projectfile: links, and existing files
 * outside the solution become ordinalfile: links. Any other path is shown greyed out. Colorize and
 * Link return disposables, so each scope is closed by a using block around the content it wraps.
 */
using System;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.StackTraceParser;

namespace JetBrains.IDE.StackTrace
{
  public abstract class StackTraceBuilderBase : StackTraceNodeVisitor
  {
    /// <summary>
    /// Hex RGB colors handed to Colorize, one for each kind of token.
    /// </summary>
    protected const string MethodColor = "#008B8B";
    protected const string TypeColor = "#00008B";
    protected const string ParameterColor = "#000000";
    protected const string KeywordColor = "#0000FF";
    protected const string InvalidPathColor = "#8B8B8B";

    private readonly ISolution mySolution;
    private readonly string myText;
    private readonly StackTracePathResolverCache myPathResolverCache;

    protected StackTraceBuilderBase(ISolution solution, StackTracePathResolverCache pathResolverCache, string text)
    {
      mySolution = solution;
      myText = text;
      myPathResolverCache = pathResolverCache;
    }

    public ISolution Solution
    {
      get { return mySolution; }
    }

    public override void VisitText(TextNode node)
    {
      AppendQuotedNodeText(node);
    }

    public override void VisitMethod(MethodNode node)
    {
      using (Colorize(MethodColor))
      {
        node.Name.Accept(this);
      }
      Append("(");
      if (node.ParameterList != null)
      {
        node.ParameterList.Accept(this);
      }
      Append(")");
    }

    public override void VisitPath(PathNode node)
    {
      var line = Math.Max(node.Line, 1);
      var col = Math.Max(node.Column, 1);
      var path = FileSystemPath.TryParse(node.Path);
      
      var projectFile = node.Resolve(myPathResolverCache);
      if (projectFile != null)
      {
        var link = string.Format("{0}?{1}?{2}", projectFile.GetPersistentID(), line, col);
        var uri = "projectfile:" + Uri.EscapeDataString(link);
        // LinkGenerated is called before the link scope opens, giving subclasses the resolved file
        // and position.
        LinkGenerated(uri, projectFile, line, col);
        using (Link(uri))
        {
          AppendPath(projectFile.Name, node.Line, node.Column);
        }
      }
      else if (path.ExistsFile)
      {
        var phisicalLink = string.Format("{0}?{1}?{2}", node.Path, line, col);
        var uri = "ordinalfile:" + Uri.EscapeDataString(phisicalLink);
        using (Link(uri))
        {
          AppendPath(node.Path, node.Line, node.Column);
        }
      }
      else
      {
        using (Colorize(InvalidPathColor))
        {
          AppendPath(node.Path, node.Line, node.Column);
        }
      }
    }

    public override void VisitParameter(ParameterNode node)
    {
      if (node.Type != null)
      {
        // Out-kind parameters are printed with the ref keyword followed by a non-breaking space.
        if (node.Kind == ParameterKind.Out)
        {
          using (Colorize(KeywordColor))
          {
            Append("ref&nbsp;");
          }
        }
        using (Colorize(TypeColor))
        {
          node.Type.Accept(this);
        }
        if (node.ArrayBounds > 0)
        {
          // Rank n prints n-1 commas, so ArrayBounds 1 gives [] and 3 gives [,,].
          Append("[" + new string(',', node.ArrayBounds - 1) + "]");
        }
        if (node.Kind == ParameterKind.Pointer)
        {
          Append("*");
        }
      }
      // A name without a type is printed without the separating space.
      if (node.Name != null)
      {
        if (node.Type != null)
        {
          Append("&nbsp;");
        }
        using (Colorize(ParameterColor))
        {
          node.Name.Accept(this);
        }
      }
    }

    public override void VisitIdentifier(IdentifierNode node)
    {
      // The qualifier is colored as a type and followed by a dot, while the final name is written
      // by the subclass through AppendIdentifierName.
      if (node.Qualifier != null)
      {
        using (Colorize(TypeColor))
        {
          node.Qualifier.Accept(this);
        }
        Append(".");
      }

      AppendIdentifierName(node);

      if (node.TypeParameters != null)
      {
        Append("&lt;");
        bool first = true;
        // Type arguments are comma-separated without spaces, so two arguments render as <T1,T2>.
        foreach (var parameter in node.TypeParameters)
        {
          if (!first)
          {
            Append(",");
          }
          using (Colorize(TypeColor))
          {
            parameter.Accept(this);
          }
          first = false;
        }
        Append("&gt;");
      }
    }

    public override void VisitCompositeNode(CompositeNode node)
    {
      foreach (var parameter in node.Nodes)
      {
        parameter.Accept(this);
      }
    }

    public override void VisitParameterList(ParameterListNode node)
    {
      var first = true;
      foreach (var parameter in node.Nodes)
      {
        if (!first)
        {
          Append(",&nbsp;");
        }
        parameter.Accept(this);
        first = false;
      }
    }

    protected abstract void AppendQuotedNodeText(StackTraceNode node);
    protected abstract void LinkGenerated(string uri, IProjectFile file, int line, int col);
    protected abstract void AppendPath(string path, int line, int column);
    protected abstract void AppendIdentifierName(IdentifierNode node);
    protected abstract IDisposable Colorize(string color);
    protected abstract IDisposable Link(string href);
    protected abstract IDisposable LinkEmuLink(string href);
    protected abstract void Append(string text);
    protected abstract void AppendQuoted(string text);

    protected string Text
    {
      get { return myText; }
    }
  }
}
