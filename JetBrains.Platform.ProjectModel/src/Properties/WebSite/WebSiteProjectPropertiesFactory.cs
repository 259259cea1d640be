using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Properties.WebSite
{
  /// <summary>
  /// Makes the properties of a web site, and reads them back from the solution cache.
  /// </summary>
  public class WebSiteProjectPropertiesFactory : DefaultProjectPropertiesFactory<WebSiteProjectProperties>
  {
    public WebSiteProjectPropertiesFactory()
      : base(WebSiteProjectProperties.FactoryGuid)
    {
    }

    [NotNull]
    public static IProjectProperties CreateWebSiteProjectProperties(PlatformID platformId, ProjectLanguage language, ICollection<Guid> projectTypeGuids)
    {
      return new WebSiteProjectProperties(projectTypeGuids, platformId, language);
    }

    /// <summary>
    /// For a regular project marked (by its type guid) to be treated as a web site in tests.
    /// </summary>
    [NotNull]
    public static IProjectProperties CreateWebSiteProjectPropertiesForTests(PlatformID platformId, ProjectLanguage language, ICollection<Guid> projectTypeGuids)
    {
      return new WebSiteProjectProperties(projectTypeGuids, platformId, language);
    }
  }
}
