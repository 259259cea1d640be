/*
 * Holds the identity of a Studio project as read-only values (name, GUID, type GUID, location and
 * the GUIDs of the projects it references) and provides a factory for a blank record that keeps
 * only the location.
 */
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class StudioProjectData
  {
    public StudioProjectData(string projectName, System.Guid projectGuid, System.Guid projectTypeGuid, FileSystemPath projectLocation, [CanBeNull] System.Guid[] referencedProjects)
    {
      ProjectName = projectName;
      ProjectGuid = projectGuid;
      ProjectTypeGuid = projectTypeGuid;
      ProjectLocation = projectLocation;
      // A null list of references is replaced by the shared empty array, so ReferencedProjects is
      // never null and callers can iterate it without a check.
      ReferencedProjects = referencedProjects ?? EmptyArray.GetInstance<System.Guid>();
    }

    public string ProjectName { get; private set; }
    public System.Guid ProjectGuid { get; private set; }
    public System.Guid ProjectTypeGuid { get; private set; }
    public FileSystemPath ProjectLocation { get; private set; }
    public System.Guid[] ReferencedProjects { get; private set; }
    [NotNull]
    public static StudioProjectData GetDefault([NotNull] FileSystemPath projectLocation)
    {
      // The default record has an empty name and Guid.Empty for both GUIDs.
      return new StudioProjectData(string.Empty, System.Guid.Empty, System.Guid.Empty, projectLocation, EmptyArray.GetInstance<System.Guid>());
    }
  }
}
