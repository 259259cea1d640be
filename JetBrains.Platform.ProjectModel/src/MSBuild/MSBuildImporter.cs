/*
 * Reads a project file from disk as XML and, when it is an MSBuild project, hands the parsed
 * document to ProjectImportHelper to build the project. Every failure on the way returns null
 * instead of throwing: a missing file, a stream that cannot be opened, malformed XML, or a wrong
 * root element or namespace. Callers must therefore handle a null project.
 */
using System;
using System.IO;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Standalone;
using JetBrains.Util;

namespace JetBrains.ProjectModel.MSBuild
{
  internal class MSBuildImporter : ISpecificProjectImporter
  {
    private readonly IShellLocks myLocks;
    [NotNull] private readonly ProjectPropertiesFactory myProjectPropertiesFactory;
    [NotNull] private readonly ProjectFlavoursFactory myFlavoursFactory;

    public MSBuildImporter([NotNull] IShellLocks locks,
                           [NotNull] ProjectPropertiesFactory projectPropertiesFactory,
                           [NotNull] ProjectFlavoursFactory flavoursFactory)
    {
      myProjectPropertiesFactory = projectPropertiesFactory;
      myFlavoursFactory = flavoursFactory;
      myLocks = locks;
    }

    [CanBeNull]
    public IProject ImportProject([NotNull] SolutionElement solutionElement, [NotNull] StudioProjectData projectData,
                                  [NotNull] PlatformID defaultPlatformId)
    {
      XmlElement projectElement;
      var projectLocation = projectData.ProjectLocation;
      if (!projectLocation.ExistsFile)
        return null;
      Stream projectFileStream = null;
      // Logger.Catch runs the open inside its own exception handling. If opening fails, the stream
      // stays null and the import gives up.
      Logger.Catch(delegate { return projectFileStream = projectLocation.OpenFileForReading(); });
      if (projectFileStream == null)
        return null;
      using (projectFileStream)
      {
        var xmlDoc = new XmlDocument();
        // With no resolver, external resources such as DTDs referenced by the file are not fetched
        // while loading.
        xmlDoc.XmlResolver = null;
        try
        {
          xmlDoc.Load(projectFileStream);
        }
        catch (Exception ex)
        {
          // Malformed XML is logged and turned into a null result.
          Logger.LogExceptionSilently(ex);
          return null;
        }
        projectElement = xmlDoc.DocumentElement;
        // Only a root named exactly Project, compared case-sensitively, is accepted.
        if (projectElement == null || !string.Equals(projectElement.Name, "Project", StringComparison.Ordinal))
        {
          return null;
        }
        // The root must declare the 2003 MSBuild namespace as its default xmlns, otherwise the
        // file is rejected.
        if (!string.Equals(projectElement.GetAttribute("xmlns"), "http://schemas.microsoft.com/developer/msbuild/2003",
                          StringComparison.Ordinal))
          return null;

        // The helper works from the loaded XmlDocument, and the stream is disposed when this
        // returns.
        return
          new ProjectImportHelper(solutionElement, myLocks, defaultPlatformId, projectData, xmlDoc, myProjectPropertiesFactory,
                                  myFlavoursFactory).Import();
      }
    }
  }
}
