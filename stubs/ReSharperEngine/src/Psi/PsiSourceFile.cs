// Stand-in (stubs/ReSharperEngine): the source file of a C# project file; its text is the file's document text.
using System.Collections.Generic;
using JetBrains.DocumentManagers;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Psi
{
  public class PsiSourceFile : IPsiSourceFile
  {
    private readonly IProjectFile myProjectFile;

    public PsiSourceFile(IProjectFile projectFile)
    {
      myProjectFile = projectFile;
    }

    public string DisplayName
    {
      get
      {
        var project = myProjectFile.GetProject();
        return project == null ? myProjectFile.Name : project.Name + "/" + myProjectFile.Location.ConvertToRelativePath(project.Location).FullPath;
      }
    }

    public PsiLanguageType PrimaryPsiLanguage
    {
      // This stub always gives C#, whatever the file. A real source file gives its own file type's
      // language.
      get { return PsiLanguageType.CSharp; }
    }

    public string GetText()
    {
      return myProjectFile.GetDocument().GetText();
    }

    public IProjectFile ToProjectFile()
    {
      return myProjectFile;
    }

    public IEnumerable<PsiLanguageType> GetAllPossiblePsiLanguages()
    {
      return new[] {PrimaryPsiLanguage};
    }

    public override bool Equals(object obj)
    {
      var other = obj as PsiSourceFile;
      return other != null && Equals(other.myProjectFile, myProjectFile);
    }

    public override int GetHashCode()
    {
      return myProjectFile.GetHashCode();
    }
  }
}
