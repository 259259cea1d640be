/*
 * Picks a reference manager for each project. The factory returns the derived manager only when
 * the automation project exposes a VSLangProj project, and the base one otherwise. The derived
 * manager handles references that have no descriptor when no resolved list exists. For each
 * non-ignored reference entry whose project file is not yet a loaded project in the solution, it
 * finds or loads that project through the MSBuild global collection. It then reads the project's
 * TargetPath and adds an assembly reference descriptor unless one with the same file name is
 * already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.Build.Evaluation;
using VSLangProj;
using IProject = JetBrains.ProjectModel.IProject;
using CollectionUtil = JetBrains.Util.CollectionUtil;
using Task = System.Threading.Tasks.Task;


namespace JetBrains.VsIntegration.DevTen.ProjectModel
{
  [VsProjectReferenceManagerFactory]
  public class ProjectReferenceManagerFactory10 : ProjectReferenceManagerFactory
  {
    public override IVsProjectReferenceManager Create(Lifetime lifetime, VSProjectInfo vsProjectInfo, EnvDTE.Project vsProject, ProjectModelSynchronizer projectModelSynchronizer, ProjectReferenceFactory projectReferenceFactory, ChangeManager changeManager, IShellLocks locks, UnloadedProjectSupportManager unloadedProjectSupportManager, SdkReferenceFactory sdkReferenceFactory, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
    {
      // Any exception from reading Object is swallowed and leaves vsPrj null, which selects the
      // base manager.
      VSProject vsPrj = null;
      Logger.CatchIgnore(delegate { vsPrj = vsProject.Object as VSProject; });
      if (vsPrj == null)
        return base.Create(lifetime, vsProjectInfo, vsProject, projectModelSynchronizer, projectReferenceFactory, changeManager, locks, unloadedProjectSupportManager, sdkReferenceFactory, projectFileDataCache, referencesProvider);
      return new ProjectReferenceManager10(lifetime, vsProjectInfo, vsPrj, projectModelSynchronizer, projectReferenceFactory, locks, unloadedProjectSupportManager, projectFileDataCache, referencesProvider);
    }
  }

  public class ProjectReferenceManager10 : ProjectReferenceManager
  {
    public ProjectReferenceManager10(Lifetime lifetime, [NotNull] VSProjectInfo vsProjectInfo, [NotNull] VSProject vsProject, [NotNull] ProjectModelSynchronizer projectModelSynchronizer,
                                     ProjectReferenceFactory projectReferenceFactory, IShellLocks locks,
                                     UnloadedProjectSupportManager unloadedProjectSupportManager, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
      : base(lifetime, vsProjectInfo, vsProject, projectModelSynchronizer, projectReferenceFactory, locks,
             unloadedProjectSupportManager, projectFileDataCache, referencesProvider)
    {
    }

    // Fix references
    protected override void FixReferencesWithoutDescriptor(List<Reference> referencesWithoutDescriptor, List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> result, List<string> resolvedReferences)
    {
      // This runs only when some references lack a descriptor and resolvedReferences is null. A
      // non-null list, even an empty one, means nothing is added here.
      if (referencesWithoutDescriptor.Any() && resolvedReferences == null)
      {
        // References couldn't be resolved from MSBuild log.
        // When there is no MSBuild log, call MS Build in our process.
        Logger.LogMessage("[PRM] Fixing references by calling MsBuild");

        // Each remaining entry's RelativeOutputPath is combined with this project's location to
        // find the referenced project file.
        var outputPaths = myProjectFileDataCache.GetData(myReferencesProvider, Project, EmptyArray<ProjectReferenceEntry>.Instance).Where(e => !e.IsIgnored);
        foreach (var outputPath in outputPaths)
        {
          var referencedProjectPath = Project.Location.Combine(outputPath.RelativeOutputPath);
          var projectModelElements  = Project.GetSolution().FindProjectItemsByLocation(referencedProjectPath).OfType<IProjectFile>();
          // A file counts as a loaded project only if it is the ProjectFile of its own project.
          // Appearing as an ordinary item in some project does not skip the MSBuild lookup.
          if (!projectModelElements.Any(file =>
                                        {
                                          var project = file.GetProject();
                                          return project != null && project.ProjectFile == file;
                                        }))
          {
            // Looks like this project isn't in ProjectModel yet. To compensate this, 
            // we could load this project in the global project collection.
            Lifetimes.Using(lifetime =>
            {
              // Somewhere inside global MSBuild project collection
              Project referencedProjectInstance = null;
              var globalProjectCollection = ProjectCollection.GlobalProjectCollection;
              // A loaded instance is reused only when exactly one exists for that path. Zero or
              // several instances fall through to loading from the file.
              var globalLoadedProjects = globalProjectCollection.GetLoadedProjects(referencedProjectPath.FullPath).ToList();
              if(globalLoadedProjects.Count == 1)
              {
                // This project was already loaded, let's just use it.
                referencedProjectInstance = globalLoadedProjects[0];
              }
              if (referencedProjectInstance == null)
              {
                // Cannot find, so load from the file
                try
                {
                  // The bracket loads the project now and unloads it when Lifetimes.Using ends, so
                  // a project loaded here stays in the global collection only while its TargetPath
                  // is read. A load error is swallowed and leaves the instance null, and an
                  // instance that was already loaded is never unloaded.
                  lifetime.AddBracket(delegate { Logger.CatchSilent(delegate { referencedProjectInstance = globalProjectCollection.LoadProject(referencedProjectPath.FullPath); }); },
                                      delegate { Logger.CatchSilent(delegate { if (referencedProjectInstance != null) globalProjectCollection.UnloadProject(referencedProjectInstance); }); });
                }
                catch (Exception ex)
                {
                  Logger.LogException(ex);
                }
              }
              if (referencedProjectInstance != null)
              {
                var referencedProjectOutputPath = referencedProjectInstance.Properties
                                                                           .SelectNotNull(property =>
                                                                                          {
                                                                                            // Values that fail to parse become null and are
                                                                                            // dropped, and the first parsed TargetPath wins.
                                                                                            if (property.Name == "TargetPath") return FileSystemPath.TryParse(property.EvaluatedValue);
                                                                                            return null;
                                                                                          }).FirstOrDefault();
                // Duplicates are matched by file name only. An existing descriptor whose hint path
                // is Foo.dll in another folder still blocks adding Foo.dll here.
                if (!referencedProjectOutputPath.IsNullOrEmpty() && !result.Any(pair =>
                                                                                {
                                                                                  var descriptor = pair.First as ProjectToAssemblyReferenceDescriptor;
                                                                                  return descriptor != null && descriptor.HintPath.Name == referencedProjectOutputPath.Name;
                                                                                }))
                {
                  // The descriptor gets an empty AssemblyNameInfo and default properties, so only
                  // the output path identifies the assembly.
                  var reference                  = new ProjectToAssemblyReferenceDescriptor(new AssemblyNameInfo(), referencedProjectOutputPath);
                  var referenceProjectProperties = new ProjectReferenceProperties();
                  result.Add(new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(reference, referenceProjectProperties));
                }
              }
            });
          }
        }
      }
    }
  }
}
