/*
 * Describes a web site project found in a solution, adding its target framework and default
 * language to the common project data. WebSiteProjectImporter reads these two values to build the
 * project's properties, and only the constructor sets them.
 */
#region
using System;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

#endregion

namespace JetBrains.ProjectModel.Standalone.WebSite
{
    public class StudioWebSiteProjectData : StudioProjectData
    {
        public StudioWebSiteProjectData(
            string projectName,
            Guid projectGuid,
            Guid projectTypeGuid,
            FileSystemPath projectLocation,
            ProjectLanguage defaultWebSiteLanguage,
            PlatformID targetFramework,
            Guid[] referencedProjects)
            : base(projectName, projectGuid, projectTypeGuid, projectLocation, referencedProjects)
        {
            TargetFramework = targetFramework;
            DefaultWebSiteLanguage = defaultWebSiteLanguage;
        }

        public ProjectLanguage DefaultWebSiteLanguage { get; private set; }
        public PlatformID TargetFramework { get; private set; }
    }
}
