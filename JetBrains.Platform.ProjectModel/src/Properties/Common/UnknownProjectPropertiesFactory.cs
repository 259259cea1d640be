using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Properties.Common
{
  /// <summary>
  /// Makes the properties of a project of unknown language, and reads them back from the solution
  /// cache.
  /// </summary>
  public class UnknownProjectPropertiesFactory : DefaultProjectPropertiesFactory<UnknownProjectProperties>
  {
    public UnknownProjectPropertiesFactory()
      : base(UnknownProjectProperties.FactoryGuid)
    {
    }

    [NotNull]
    public static IProjectProperties CreateUnknownProjectProperties(PlatformID platformId, ICollection<Guid> projectTypeGuids)
    {
      return new UnknownProjectProperties(projectTypeGuids, platformId);
    }
  }
}
