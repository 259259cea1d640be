/*
 * Parses .NET stack-trace text into a node tree and checks the method, parameter and path nodes.
 * Parse normalizes the text, lexes it, parses it and returns the root node, with path parsing
 * switched on or off.
 */
using System.Linq;
using JetBrains.Text;
using JetBrains.Util.StackTraceParser;
using Xunit;

namespace Platform.Tests
{
  public class StackTraceParserTests
  {
    private static CompositeNode Parse(string text, bool parsePath = true)
    {
      var parser = new StackTraceParser(new StackTraceLexer(new StringBuffer(StackTraceLexer.Normalize(text))), true, parsePath);
      parser.Parse();
      return parser.RootNode;
    }

    [Fact]
    public void AFrameGivesItsQualifiedMethodItsParametersAndItsFileLine()
    {
      // Run is qualified by Bar`1 and then Foo; Int32& and the ref keyword both give ByRef
      // parameters, and [,] gives cells 2 array bounds.
      var root = Parse("   at Foo.Bar`1.Run[T](String text, Int32& count, ref Object[,] cells) in c:\\work\\src\\Foo.cs:line 42\r\n");

      var method = root.Nodes.OfType<MethodNode>().Single();
      Assert.Equal("Run", method.Name.Name);
      Assert.Equal("Bar`1", method.Name.Qualifier.Name);
      Assert.Equal("Foo", method.Name.Qualifier.Qualifier.Name);
      var parameters = method.ParameterList.Nodes.Cast<ParameterNode>().ToList();
      Assert.Equal(new[] {"text", "count", "cells"}, parameters.Select(p => p.Name.Name));
      Assert.Equal(new[] {"ByVal", "ByRef", "ByRef"}, parameters.Select(p => p.Kind.ToString()));
      Assert.Equal(2, parameters[2].ArrayBounds);

      var path = root.Nodes.OfType<PathNode>().Single();
      Assert.Equal("c:\\work\\src\\Foo.cs", path.Path);
      Assert.Equal(42, path.Line);
    }

    [Fact]
    public void CompilerNamesAndConstructorsAreMethodsAndOtherTextStaysText()
    {
      // With path parsing off, no PathNode appears; the exception line stays plain text, and the
      // default value 5 is kept on parameter i.
      var root = Parse("System.InvalidOperationException: no (value)\n   at A.<Main>b__0()\n   at A.B..ctor(Int32 i = 5)\n", false);

      Assert.Equal(new[] {"<Main>b__0", ".ctor"}, root.Nodes.OfType<MethodNode>().Select(m => m.Name.Name));
      Assert.Empty(root.Nodes.OfType<PathNode>());
      Assert.Equal("5", root.Nodes.OfType<MethodNode>().Last().ParameterList.Nodes.Cast<ParameterNode>().Single().Value.Text);
    }
  }
}
