using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Properties.VB
{
  /// <summary>
  /// Makes the properties of a Visual Basic project, and reads them back from the solution cache.
  /// </summary>
  public class VBProjectPropertiesFactory : DefaultProjectPropertiesFactory<VBProjectProperties>
  {
    public VBProjectPropertiesFactory()
      : base(VBProjectProperties.FactoryGuid)
    {
    }

    [NotNull]
    public static IProjectProperties CreateVBProjectProperties(PlatformID platformId, ICollection<Guid> projectTypeGuids)
    {
      return new VBProjectProperties(projectTypeGuids, platformId);
    }
  }
}
