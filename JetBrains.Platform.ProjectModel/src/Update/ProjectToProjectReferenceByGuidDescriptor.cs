using System;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Update
{
  /// <summary>
  /// Describes a reference to a project by its guid (and its name, kept for presentation).
  /// </summary>
  public class ProjectToProjectReferenceByGuidDescriptor : IProjectReferenceDescriptor, IProjectReferenceToken
  {
    public string ProjectName { get; private set; }

    public Guid ProjectGuid { get; private set; }

    public ProjectToProjectReferenceByGuidDescriptor(string projectName, Guid projectGuid)
    {
      ProjectName = projectName;
      ProjectGuid = projectGuid;
    }

    public IProjectToModuleReference CreateProjectReference(IProject project)
    {
      return new GuidProjectReference(project, ProjectGuid, ProjectName);
    }

    /// <summary>
    /// Only the guid is compared; the name may differ between the solution and the project file.
    /// </summary>
    public bool Equals(ProjectToProjectReferenceByGuidDescriptor other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return other.ProjectGuid.Equals(ProjectGuid);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as ProjectToProjectReferenceByGuidDescriptor);
    }

    public override int GetHashCode()
    {
      return ProjectGuid.GetHashCode();
    }
  }
}
