// Stand-in (stubs/ReSharperEngine): how the daemon treats a source file's languages: C# files are analysed in solution-wide
// analysis too.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ReSharper.Psi;

namespace JetBrains.ReSharper.Daemon
{
  public interface ILanguageSpecificDaemonBehavior
  {
    bool RunInSolutionAnalysis { get; }
  }

  public static class LanguageSpecificDaemonBehaviors
  {
    private sealed class CSharpDaemonBehavior : ILanguageSpecificDaemonBehavior
    {
      public bool RunInSolutionAnalysis { get { return true; } }
    }

    private static readonly ILanguageSpecificDaemonBehavior ourCSharp = new CSharpDaemonBehavior();

    [NotNull]
    public static IEnumerable<ILanguageSpecificDaemonBehavior> GetLanguageSpecificDaemonBehaviors([NotNull] this IPsiSourceFile sourceFile)
    {
      return sourceFile.GetAllPossiblePsiLanguages().Where(language => language == PsiLanguageType.CSharp).Select(language => ourCSharp);
    }
  }
}
