// Stand-in (stubs/ReSharperEngine): what an issue keeps of its file: the project file, its project and its path in the project.
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Daemon.Impl.ProjectModelWrapper
{
  public interface IProjectFileWrapper
  {
    [NotNull] IProjectFile ProjectFile { get; }
    [CanBeNull] IProject Project { get; }
    /// <summary>The file's path relative to its project's folder (its full path when it has no project).</summary>
    [NotNull] string RelativePath { get; }
  }

  public class ProjectFileWrapper : IProjectFileWrapper
  {
    public ProjectFileWrapper([NotNull] IProjectFile projectFile)
    {
      ProjectFile = projectFile;
      Project = projectFile.GetProject();
      RelativePath = Project == null ? projectFile.Location.FullPath : projectFile.Location.ConvertToRelativePath(Project.Location).FullPath;
    }

    public IProjectFile ProjectFile { get; private set; }
    public IProject Project { get; private set; }
    public string RelativePath { get; private set; }
  }
}
