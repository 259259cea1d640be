// Stand-in (stubs/ReSharperEngine): usage checking. The global usage checker counts, over the analysed files, how often each
// name is declared as a type and how often it occurs at all in code.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;

namespace JetBrains.ReSharper.Daemon.UsageChecking
{
  public class GlobalUsageChecker
  {
    private readonly Dictionary<IProjectFile, KeyValuePair<Dictionary<string, int>, Dictionary<string, int>>> myFiles =
      new Dictionary<IProjectFile, KeyValuePair<Dictionary<string, int>, Dictionary<string, int>>>();

    internal void SetFile([NotNull] IProjectFile file, [NotNull] CSharpText text)
    {
      var declarations = new Dictionary<string, int>();
      var usages = new Dictionary<string, int>();
      foreach (Match match in Inspections.TypeDeclaration.Matches(text.Code))
        Count(declarations, match.Groups[1].Value);
      foreach (Match match in Inspections.Identifier.Matches(text.Code))
        Count(usages, match.Value);
      lock (myFiles)
        myFiles[file] = new KeyValuePair<Dictionary<string, int>, Dictionary<string, int>>(declarations, usages);
    }

    private static void Count(Dictionary<string, int> counts, string name)
    {
      int count;
      counts.TryGetValue(name, out count);
      counts[name] = count + 1;
    }

    public int GetDeclarationCount([NotNull] string name)
    {
      return Sum(name, true);
    }

    /// <summary>Occurrences of the name in code, its declarations included.</summary>
    public int GetUsageCount([NotNull] string name)
    {
      return Sum(name, false);
    }

    private int Sum(string name, bool declarations)
    {
      int sum = 0;
      lock (myFiles)
        foreach (var file in myFiles.Values)
        {
          int count;
          if ((declarations ? file.Key : file.Value).TryGetValue(name, out count))
            sum += count;
        }
      return sum;
    }
  }

  public interface IUsageCheckingService
  {
    bool GetUnusedDeclarationsSupported([NotNull] IPsiSourceFile sourceFile);
  }

  [SolutionComponent]
  public class UsageCheckingServiceManager
  {
    private sealed class CSharpUsageCheckingService : IUsageCheckingService
    {
      public bool GetUnusedDeclarationsSupported(IPsiSourceFile sourceFile)
      {
        return sourceFile.PrimaryPsiLanguage == PsiLanguageType.CSharp;
      }
    }

    private readonly IUsageCheckingService myCSharp = new CSharpUsageCheckingService();

    /// <summary>Null for a language without usage checking.</summary>
    [CanBeNull]
    public IUsageCheckingService GetService([NotNull] PsiLanguageType language)
    {
      return language == PsiLanguageType.CSharp ? myCSharp : null;
    }
  }
}
