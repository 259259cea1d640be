/*
 * Holds the component container of one opened project and ties its existence to a lifetime. The
 * constructor builds the container and, for as long as the lifetime lasts, stores it on the
 * project's data under a static key. That is why GetContainer finds it only while the instance is
 * alive. Components are composed only when InitializeComponents is called, after construction.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Impl
{
  public class ProjectInstance
  {
    private readonly IProject myProject;
    private readonly ComponentContainer myComponentContainer;

    private static readonly Key<ComponentContainer> ourContainerKey = new Key<ComponentContainer>("ProjectComponentContainer");

    public ProjectInstance(Lifetime lifetime, IComponentContainer parentContainer, IPartsCatalogueSet
      catalogueSet, IProject project)
    {
      myProject = project;
      Lifetime = lifetime;
      // Ending this lifetime disposes the project itself, not just its components.
      Lifetime.AddDispose(project);

      // Only the catalogue parts that the selector accepts for this project kind are kept, the
      // project is injected as a dependency, and lookups that miss here go on to the parent
      // container.
      myComponentContainer = new CatalogueComponentContainer<ProjectComponentAttribute>
                               (Lifetime, project.ToString(), catalogueSet)
        .Filter(new ProjectComponentSelector(project.ProjectKind))
        .Inject(project)
        .ChainTo(parentContainer);

      // The container is published on the project when the lifetime starts and reset to null when
      // it ends, so stale containers are not reachable after close.
      Lifetime.AddBracket(
        () => myProject.PutData(ourContainerKey, myComponentContainer),
        () => myProject.PutData(ourContainerKey, null)
        );
    }

    public static IComponentContainer GetContainer([NotNull] IProject project)
    {
      if (project == null)
      {
        throw new ArgumentNullException("project");
      }

      // Returns whatever the bracket above last stored, which is null before any instance is
      // created and after its lifetime ends.
      return project.GetData(ourContainerKey);
    }

    public IProject Project
    {
      get { return myProject; }
    }

    public ComponentContainer ComponentContainer
    {
      get { return myComponentContainer; }
    }

    public Lifetime Lifetime { get; private set; }

    public void InitializeComponents()
    {
      // Must follow construction; ProjectManagerBase calls it only after the project is registered
      // and marked opened.
      myComponentContainer.Compose();
    }
  }
}
