/*
 * Tracks each project's output assembly by keeping an assembly cookie on its ProjectImpl. When a
 * project shows up in the viewable collection, AfterComponentsCreated registers the output
 * assembly and then turns on event raising for the managed configuration and build settings. When
 * a project goes away, BeforeComponentsDisposed releases the cookie. The class is a change
 * provider that depends on the solution, so Execute sees project model changes and re-resolves the
 * output path of any project whose properties changed. Cookies are swapped under the write lock,
 * inside a batch change cookie.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Build
{
  [SolutionInstanceComponent]
  public class ProjectOutputFileManager : IChangeProvider
  {
    private readonly IAssemblyFactory myAssemblyFactory;
    private readonly IShellLocks myLocks;
    private readonly ChangeManager myChangeManager;
    private readonly ISolution mySolution;

    public ProjectOutputFileManager(Lifetime lifetime, IAssemblyFactory assemblyFactory, IShellLocks locks, ViewableProjectsCollection projects, ChangeManager changeManager, ISolution solution)
    {
      myAssemblyFactory = assemblyFactory;
      myLocks = locks;
      myChangeManager = changeManager;
      mySolution = solution;
      // Registering as a provider and depending on the solution is what makes Execute run for
      // solution changes. The view ties the open and close callbacks to the same lifetime.
      changeManager.RegisterChangeProvider(lifetime, this);
      changeManager.AddDependency(lifetime, this, solution);
      projects.Projects.View(lifetime, AfterComponentsCreated, BeforeComponentsDisposed);
    }

    /// <summary>
    /// Walks the whole change tree recursively. Only project items marked with a PROPERTIES change
    /// trigger an update; file and folder changes are ignored. It always returns null.
    /// </summary>
    public object Execute(IChangeMap changeMap)
    {
      ProjectModelChange projectModelChange = changeMap.GetChange<ProjectModelChange>(mySolution);
      if (projectModelChange != null)
        projectModelChange.Accept(new RecursiveProjectModelChangeDeltaVisitor(null, projectItemChange =>
        {
          IProject project = projectItemChange.ProjectItem as IProject;
          if (project != null && projectItemChange.ContainsChangeType(ProjectModelChangeType.PROPERTIES))
            UpdateOutputAssemblyFile(project);
        }));
      return null;
    }

    /// <summary>
    /// The cookie is stored on ProjectImpl, so other IProject implementations are skipped. The
    /// method must run on the dispatcher thread, which the assert enforces.
    /// </summary>
    private void UpdateOutputAssemblyFile(IProject project)
    {
      var projectImpl = project as ProjectImpl;
      if (projectImpl == null) 
        return;
      myLocks.Dispatcher.AssertAccess();
      FileSystemPath newOutputPath = project.GetOutputAssemblyPath();
      Logger.LogMessage(LoggingLevel.VERBOSE, "[OUTPUT] project={0}, output={1}", project.Name, newOutputPath.FullPath);
      using (new ProjectModelBatchChangeCookie(project.GetSolution(), SimpleTaskExecutor.Instance))
      {
        IAssemblyCookie oldCookie = projectImpl.OutputAssemblyFileCookie;
        if (oldCookie != null)
        {
          // If the output location is unchanged, the current cookie is kept and nothing is
          // re-registered.
          if (oldCookie.AssemblyFile.Location == newOutputPath)
            return;
          // The old cookie is released before a new one is added. If the new path is empty, the
          // project ends up with no cookie, and GetOutputAssemblyFile then returns null.
          myLocks.ExecuteWithWriteLock(() =>
          {
            oldCookie.Dispose();
            projectImpl.OutputAssemblyFileCookie = null;
          });
        }

        if (!newOutputPath.IsNullOrEmpty())
          myLocks.ExecuteWithWriteLock(() =>
          {
            // Adds a reference for the new output path under the project's platform. The string
            // names the holder by project name.
            IAssemblyCookie assemblyCookie = myAssemblyFactory.AddRef(new AssemblyReferenceResolveResult(newOutputPath), string.Format("ProjectOutputFileManager::Project={0}", project.Name), project.PlatformID);
            projectImpl.OutputAssemblyFileCookie = assemblyCookie;
          });
      }
    }

    public void AfterComponentsCreated(IProject project)
    {
      // The output assembly is registered before DoRaiseEvents is switched on for configuration
      // and build settings.
      AfterProjectOpenedInternal(project);

      var projectConfiguration = project.ActiveConfiguration as ManagedProjectConfiguration;
      if (projectConfiguration != null)
        projectConfiguration.DoRaiseEvents = true;

      var projectBuildSettings = project.BuildSettings as ManagedProjectBuildSettings;
      if (projectBuildSettings != null)
        projectBuildSettings.DoRaiseEvents = true;
    }

    /// <summary>
    /// Releases and clears the cookie under the write lock, so the project no longer holds its
    /// output assembly reference.
    /// </summary>
    public void BeforeComponentsDisposed(IProject project)
    {
      var projectImpl = project as ProjectImpl;
      if (projectImpl == null)
        return;

      if (projectImpl.OutputAssemblyFileCookie != null)
      {
        using (myLocks.UsingWriteLock())
        {
          projectImpl.OutputAssemblyFileCookie.Dispose();
          projectImpl.OutputAssemblyFileCookie = null;
        }
      }
    }

    /// <summary>
    /// Overridable hook for project opening; the base version only registers the output assembly.
    /// </summary>
    protected virtual void AfterProjectOpenedInternal(IProject project)
    {
      UpdateOutputAssemblyFile(project);
    }
  }
}
