using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;

namespace JetBrains.DocumentManagers
{
  /// <summary>Makes the document of a project file (over the file itself, or over an editor's buffer of it).</summary>
  public interface IDocumentOverProjectFileFactory
  {
    [NotNull]
    IDocument CreateNewDocument([NotNull] IProjectFile projectFile);
  }
}
