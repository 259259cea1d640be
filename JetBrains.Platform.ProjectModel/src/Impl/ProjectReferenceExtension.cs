/*
 * Turns a project-to-project reference, or a project, into the short assembly name it builds.
 * Returns null when the reference is invalid or unresolved, or when the project's build settings
 * are not managed ones.
 */
namespace JetBrains.ProjectModel.Impl
{
  using JetBrains.Annotations;
  using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
  using JetBrains.ProjectModel.Properties.Managed;

  public static class ProjectReferenceExtension
  {
    // Resolves reference for given project. Returns null if doesn't resolved
    [CanBeNull]
    public static string GetReferencedName(this IProjectToProjectReference projectToProjectReference)
    {
      // Invalid references return early, before any resolve attempt is made.
      if(!projectToProjectReference.IsValid())
        return null;

        var project = projectToProjectReference.ResolveResult();

      return project != null ? project.GetReferencedName() : null;
    }

    [CanBeNull]
    public static string GetReferencedName(this IProject referencedProject)
    {
      var managedBuildSettings = referencedProject.BuildSettings as IManagedProjectBuildSettings;

      return managedBuildSettings != null? managedBuildSettings.AssemblyShortName : null;
    }
  }
}
