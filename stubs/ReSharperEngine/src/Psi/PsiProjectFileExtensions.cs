// Stand-in (stubs/ReSharperEngine): the source files of a project file. A C# file that is in the solution and on disk has one;
// other files have none.
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Psi
{
  public static class PsiProjectFileExtensions
  {
    [CanBeNull]
    public static IPsiSourceFile ToSourceFile([NotNull] this IProjectFile projectFile)
    {
      if (!projectFile.IsValid() || projectFile.IsMissing || !(projectFile.LanguageType is CSharpProjectFileType))
        return null;
      return new PsiSourceFile(projectFile);
    }

    [NotNull]
    public static IEnumerable<IPsiSourceFile> ToSourceFiles([NotNull] this IProjectFile projectFile)
    {
      var sourceFile = projectFile.ToSourceFile();
      return sourceFile == null ? new IPsiSourceFile[0] : new[] {sourceFile};
    }
  }
}
