/*
 * Holds the project that owns a references folder. The project is set once at construction and
 * exposed read-only, and no other state or behaviour is kept.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel.model2.References
{
  public class ReferencesFolder
  {
    private readonly IProject myOwnerProject;

    public ReferencesFolder([NotNull] IProject ownerProject)
    {
      myOwnerProject = ownerProject;
    }

    [NotNull]
    public IProject OwnerProject
    {
      get { return myOwnerProject; }
    }
  }
}
