/*
 * Checks how the stack trace explorer links frames to a solution's files. A trace string is lexed
 * and parsed into a node tree, and MarkupBuilder visits that tree, writing HTML-like markup and
 * recording each link to a project file. The test opens Data/Two.sln, which holds the
 * App/Program.cs that the first frame's path ends in. The solution's path resolver cache decides
 * which frame paths resolve. All of this runs under the shell's write lock, and the lifetime ends
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.IDE.StackTrace;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.StackTraceParser;
using Xunit;

namespace IDE.Tests
{
  public class StackTraceTests
  {
    private static FileSystemPath DataPath(string name)
    {
      string directory = Path.GetDirectoryName(new Uri(typeof(StackTraceTests).Assembly.CodeBase).LocalPath);
      return new FileSystemPath(Path.Combine(directory, "Data", name));
    }

    /// <summary>
    /// The stack trace explorer's markup: what the builder writes and which project files it links, with line and column.
    /// </summary>
    private class MarkupBuilder : StackTraceBuilderBase
    {
      public readonly StringBuilder Markup = new StringBuilder();
      public readonly List<Tuple<IProjectFile, int, int>> Links = new List<Tuple<IProjectFile, int, int>>();

      public MarkupBuilder(ISolution solution, StackTracePathResolverCache cache, string text) : base(solution, cache, text)
      {
      }

      /// <summary>
      /// Quoted node text is cut out of the trace by the node's range, then HTML-encoded through
      /// AppendQuoted.
      /// </summary>
      protected override void AppendQuotedNodeText(StackTraceNode node) { AppendQuoted(Text.Substring(node.Range.StartOffset, node.Range.Length)); }
      /// <summary>
      /// Records each resolved link with the file, line and column that the base builder passes;
      /// the test compares this list.
      /// </summary>
      protected override void LinkGenerated(string uri, IProjectFile file, int line, int col) { Links.Add(Tuple.Create(file, line, col)); }
      /// <summary>
      /// Writes "path:line" and leaves the column out.
      /// </summary>
      protected override void AppendPath(string path, int line, int column) { Append(path + ":" + line); }
      protected override void AppendIdentifierName(IdentifierNode node) { Append(node.Name); }
      protected override IDisposable Colorize(string color) { return Wrap("<font color=\"" + color + "\">", "</font>"); }
      protected override IDisposable Link(string href) { return Wrap("<a href=\"" + href + "\">", "</a>"); }
      /// <summary>
      /// Emulated links are written as ordinary anchors.
      /// </summary>
      protected override IDisposable LinkEmuLink(string href) { return Link(href); }
      protected override void Append(string text) { Markup.Append(text); }
      protected override void AppendQuoted(string text) { Markup.Append(System.Net.WebUtility.HtmlEncode(text)); }

      /// <summary>
      /// Opens a tag now and closes it when the returned handle is disposed, so the base builder's
      /// disposal order decides how font and anchor tags nest.
      /// </summary>
      private IDisposable Wrap(string open, string close)
      {
        Markup.Append(open);
        return Disposable.CreateAction(() => Markup.Append(close));
      }
    }

    /// <summary>
    /// A frame of a stack trace whose path ends in a file of the opened solution links to that project file at the frame's
    /// line, whatever folder the trace was written in; a path to no file of the solution and none on disk is not linked.
    /// </summary>
    [Fact]
    public void FramePathLinksToProjectFileOfSolution()
    {
      FileSystemPath location = DataPath("App/Program.cs");
      // Two frames: "C:\build\App\Program.cs" ends in a file of the solution even though its
      // folder differs, while "C:\build\Other\Missing.cs" matches none.
      const string trace = "   at App.Program.Main() in C:\\build\\App\\Program.cs:line 7\n   at Other.Run() in C:\\build\\Other\\Missing.cs:line 3\n";
      TestProduct.InProduct(container =>
      {
        var lifetime = Lifetimes.Define(EternalLifetime.Instance, "StackTraceTests");
        try
        {
          var manager = FactoryComponentContainer.CreateInstance<SolutionManagerImpl>(lifetime.Lifetime, container);
          using (container.GetComponent<IShellLocks>().UsingWriteLock())
          {
            SolutionElement solution = manager.OpenExistingSolution(DataPath("Two.sln"));
            var projectFile = solution.FindProjectItemsByLocation(location).OfType<IProjectFile>().Single();
            var cache = solution.GetComponent<StackTracePathResolverCache>();

            var parser = new StackTraceParser(new StackTraceLexer(new StringBuffer(trace)));
            // Parse fills RootNode, which the builder then visits.
            parser.Parse();
            var builder = new MarkupBuilder(solution, cache, trace);
            parser.RootNode.Accept(builder);

            Assert.Equal(new[] {Tuple.Create(projectFile, 7, 1)}, builder.Links);
            // The first frame's path text closes an anchor, while Missing.cs:3 closes a font tag,
            // so it is coloured but not linked.
            Assert.Contains(">Program.cs:7</a>", builder.Markup.ToString());
            Assert.Contains("Missing.cs:3</font>", builder.Markup.ToString());
            manager.CloseSolution(solution);
          }
        }
        finally
        {
          lifetime.Terminate();
        }
      });
    }
  }
}
