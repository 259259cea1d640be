/*
 * Keeps one viewable collection of projects for the whole solution and fills it from the project
 * side. Each project's provider component adds that project under the project's own lifetime, so
 * anything that watches Projects learns about projects as their components are built.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl {
  [SolutionInstanceComponent]
  public class ViewableProjectsCollection {
    [NotNull] private readonly ViewableCollection<IProject> myProjects;
    public ViewableProjectsCollection(Lifetime lifetime) {
      myProjects = new ViewableCollection<IProject>(lifetime);
    }

    public IViewable<IProject> Projects {
      get { return myProjects; }
    }

  }

  [ProjectComponent]
  internal class ViewableProjectsCollectionProjectProvider {
    /// <summary>
    /// The cast only works because Projects returns the ViewableCollection built in
    /// ViewableProjectsCollection's constructor, even though the getter exposes it only as
    /// IViewable.
    /// </summary>
    public ViewableProjectsCollectionProjectProvider(
      Lifetime lifetime, ViewableProjectsCollection projectsCollection,
      IProject project) {
      ((ViewableCollection<IProject>) projectsCollection.Projects).Add(lifetime, project);
    }
  }
}
