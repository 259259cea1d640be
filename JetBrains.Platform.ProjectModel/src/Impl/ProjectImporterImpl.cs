/*
 * Turns a solution file, or a single project location, into project model projects by asking a
 * fixed chain of specific importers in turn. The constructor registers an MSBuild importer and
 * then a web-site importer, and ImportProject returns the first non-null result, so that order
 * decides which importer wins when both could handle a project. ImportSolution parses the .sln
 * file, derives one default platform from its format version and imports each listed project.
 * AddProject imports one location and then opens the project in the solution's project manager.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.MSBuild;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.WebSite;
using JetBrains.ProjectModel.Standalone;
using JetBrains.ProjectModel.Standalone.WebSite;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  [ShellComponent]
  public class ProjectImporterImpl : IProjectImporter
  {
    public ProjectImporterImpl(IShellLocks locks, PlatformManager platformManager,
                               ProjectPropertiesFactory projectPropertiesFactory,
                               ProjectFlavoursFactory flavoursFactory)
    {
      myLocks = locks;
      myPlatformManager = platformManager;
      // Registration order is query order: the MSBuild importer is asked before the web-site
      // importer for every project.
      myProjectImporters.Add(new MSBuildImporter(locks, projectPropertiesFactory, flavoursFactory));
      myProjectImporters.Add(new WebSiteProjectImporter(locks));
    }

    public IProject AddProject(SolutionElement solution, FileSystemPath projectLocation)
    {
        // No solution file is involved here, so the project data comes from the location alone and
        // the platform manager's default platform is used.
        var project = ImportProject(solution, StudioProjectData.GetDefault(projectLocation), myPlatformManager.GetDefaultPlatformInfo().PlatformID);
        // The project is opened only if some importer produced it and the solution is still valid;
        // the result, possibly null, is returned either way.
        if( project != null && solution.IsValid() )
          solution.ProjectManager.OpenProject( project, null );
        return project;
    }

    public bool ImportSolution(SolutionElement solution)
    {
      FileSystemPath solutionLocation = solution.SolutionFilePath;
      // Returns false for a missing file or any extension other than .sln, compared
      // case-insensitively, so "App.SLN" is accepted.
      if (!solutionLocation.ExistsFile)
        return false;

      if (!solutionLocation.ExtensionWithDot.Equals(".sln", StringComparison.OrdinalIgnoreCase))
        return false;

      var parser = new StudioSolutionFileParser(solutionLocation);
      IList<StudioProjectData> projectsData = parser.GetProjectsData();
      SolutionFormatVersion formatVersion = parser.GetFormatVersion();
      // An unknown format falls back to the default platform; otherwise a .NET Framework platform
      // at the format's maximum version with the default profile is used.
      PlatformID platformId = formatVersion == SolutionFormatVersion.Unknown
                                ? myPlatformManager.GetDefaultPlatformInfo().PlatformID
                                : PlatformID.CreateFromName(FrameworkIdentifier.NetFramework,
                                                            formatVersion.MaxPlatformVersion,
                                                            ProfileIdentifier.Default);
      foreach (StudioProjectData projectData in projectsData)
      {
        var project = ImportProject(solution, projectData, platformId);
        // A project that no importer accepts is only logged, so the loop goes on and the method
        // still returns true.
        if (project == null)
          Logger.LogMessage("Could not convert project {0}", projectData.ProjectLocation);
      }

      return true;
    }

    [CanBeNull]
    private IProject ImportProject(SolutionElement solutionElement, StudioProjectData projectData, PlatformID defaultPlatformId)
    {
      // Returns the first non-null result; null means that no importer handled the project data.
      foreach (var importer in myProjectImporters)
      {
        var result = importer.ImportProject(solutionElement, projectData, defaultPlatformId);
        if (result != null)
          return result;
      }

      return null;
    }


    private readonly IShellLocks myLocks;
    private readonly PlatformManager myPlatformManager;
    private readonly List<ISpecificProjectImporter> myProjectImporters = new List<ISpecificProjectImporter>();
  }
}
