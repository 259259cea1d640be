/*
 * Lets reference-manager factories be registered as shell components through a dedicated
 * attribute. VsProjectReferenceManagerFactory asks each registered
 * IVsProjectReferenceManagerFactory in turn, supplying its own change manager and locks, and
 * returns the first manager a factory produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update;

namespace JetBrains.VsIntegration.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  [MeansImplicitUse]
  public class VsProjectReferenceManagerFactoryAttribute : ShellComponentAttribute
  {
  }

  [ShellComponent]
  public class VsProjectReferenceManagerFactory
  {
    [NotNull] private readonly IEnumerable<IVsProjectReferenceManagerFactory> myReferenceManagerFactories;
    [NotNull] private readonly ChangeManager myChangeManager;
    [NotNull] private readonly IShellLocks myLocks;

    public VsProjectReferenceManagerFactory([NotNull] IEnumerable<IVsProjectReferenceManagerFactory> referenceManagerFactories, [NotNull] ChangeManager changeManager, [NotNull] IShellLocks locks)
    {
      myReferenceManagerFactories = referenceManagerFactories;
      myChangeManager = changeManager;
      myLocks = locks;
    }

    public IVsProjectReferenceManager CreateReferenceManager(Lifetime lifetime, [NotNull] VSProjectInfo vsProjectInfo,
      [NotNull] Project vsProject, [NotNull] ProjectModelSynchronizer projectModelSynchronizer, [NotNull] ProjectReferenceFactory projectReferenceFactory,
      UnloadedProjectSupportManager unloadedProjectSupportManager, SdkReferenceFactory sdkReferenceFactory, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
    {
      // Only these two arguments are null-checked here; the rest are passed on to the factories as
      // given.
      if (vsProjectInfo == null)
        throw new ArgumentNullException("vsProjectInfo");
      if (vsProject == null)
        throw new ArgumentNullException("vsProject");

      // Because Select is lazy, FirstOrDefault stops calling Create as soon as one factory returns
      // a non-null manager, so later factories are never invoked. If no factory is registered, or
      // all return null, the result is null.
      return 
        myReferenceManagerFactories.Select(factory => factory.Create(lifetime, vsProjectInfo, vsProject, projectModelSynchronizer,
          projectReferenceFactory, myChangeManager, myLocks, unloadedProjectSupportManager, sdkReferenceFactory, projectFileDataCache, referencesProvider))
          .FirstOrDefault(referenceManager => referenceManager != null);
    }
  }
}
