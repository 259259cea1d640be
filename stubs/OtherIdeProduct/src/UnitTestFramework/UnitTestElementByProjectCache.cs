// Stand-in for the other IDE product: the unit-test model of the opened solution. Its tests are the methods marked
// [Test], [TestMethod] or [Fact] in the C# files under the solution's folder (bin and obj left out), read anew on each
// request; a test's id is its namespace, class and method name joined with dots.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.ReSharper.UnitTestFramework.Elements
{
  [SolutionComponent]
  public class UnitTestElementByProjectCache
  {
    private static readonly Regex ourDeclarations = new Regex(
      @"\bnamespace\s+(?<ns>[\w.]+)|\bclass\s+(?<cls>\w+)|\[\s*(?:\w+\.)*(?:Test|TestMethod|Fact)(?:Attribute)?\s*(?:\([^)]*\))?\s*(?:,[^\]]*)?\](?:\s*\[[^\]]*\])*\s*(?:\w+\s+)*?void\s+(?<method>\w+)\s*\(");

    private readonly ISolution mySolution;

    public UnitTestElementByProjectCache(ISolution solution)
    {
      mySolution = solution;
    }

    public IEnumerable<IUnitTestElement> GetElementsById(string id)
    {
      return GetElements().Where(element => element.Id == id).ToList();
    }

    private IEnumerable<IUnitTestElement> GetElements()
    {
      var folder = mySolution.SolutionFilePath.Directory.FullPath;
      foreach (var file in Directory.EnumerateFiles(folder, "*.cs", SearchOption.AllDirectories))
      {
        var relative = file.Substring(folder.Length);
        if (relative.Contains("/bin/") || relative.Contains("/obj/"))
          continue;
        var text = File.ReadAllText(file);
        string ns = null, cls = null;
        foreach (Match match in ourDeclarations.Matches(text))
        {
          if (match.Groups["ns"].Success) ns = match.Groups["ns"].Value;
          else if (match.Groups["cls"].Success) cls = match.Groups["cls"].Value;
          else
          {
            var method = match.Groups["method"];
            var line = text.Substring(0, method.Index).Count(c => c == '\n') + 1;
            yield return new TestMethod((ns != null ? ns + "." : "") + cls + "." + method.Value, method.Value,
              new FileSystemPath(file), method.Index, line);
          }
        }
      }
    }

    private class TestMethod : IUnitTestElement, IDeclaredElement, IDeclaration
    {
      public TestMethod(string id, string shortName, FileSystemPath sourceFile, int nameOffset, int line)
      {
        Id = id;
        ShortName = shortName;
        SourceFile = sourceFile;
        NameOffset = nameOffset;
        Line = line;
      }

      public string Id { get; private set; }
      public string ShortName { get; private set; }
      public FileSystemPath SourceFile { get; private set; }
      public int NameOffset { get; private set; }
      public int Line { get; private set; }

      public IDeclaredElement GetDeclaredElement()
      {
        return this;
      }

      public IList<IDeclaration> GetDeclarations()
      {
        return new IDeclaration[] {this};
      }

      public override bool Equals(object obj)
      {
        var other = obj as TestMethod;
        return other != null && other.Id == Id;
      }

      public override int GetHashCode()
      {
        return Id.GetHashCode();
      }
    }
  }
}
