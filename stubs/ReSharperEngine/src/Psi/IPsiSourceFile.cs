// Stand-in (stubs/ReSharperEngine): a source file the analysis engine reads, over a project file of the solution.
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Psi
{
  public interface IPsiSourceFile
  {
    [NotNull] string DisplayName { get; }

    [NotNull] PsiLanguageType PrimaryPsiLanguage { get; }

    /// <summary>The file's current text (its document's text when it has one).</summary>
    [NotNull] string GetText();

    [NotNull] IProjectFile ToProjectFile();

    [NotNull] IEnumerable<PsiLanguageType> GetAllPossiblePsiLanguages();
  }
}
