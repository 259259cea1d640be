using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>
  /// Makes the properties of a C# project, and reads them back from the solution cache.
  /// </summary>
  public class CSharpProjectPropertiesFactory : DefaultProjectPropertiesFactory<CSharpProjectProperties>
  {
    public CSharpProjectPropertiesFactory()
      : base(CSharpProjectProperties.FactoryGuid)
    {
    }

    [NotNull]
    public static IProjectProperties CreateCSharpProjectProperties(PlatformID platformId, ICollection<Guid> projectTypeGuids)
    {
      return new CSharpProjectProperties(projectTypeGuids, platformId);
    }
  }
}
