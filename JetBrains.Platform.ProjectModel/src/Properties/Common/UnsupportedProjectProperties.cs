/*
 * Stands for a project the model does not support: it has no build settings and no known language
 * and reports the UNSUPPORTED kind, while still keeping its project type guids and platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Properties.Common
{
  /// <summary>
  /// Properties of a project of a kind the model does not support.
  /// </summary>
  public class UnsupportedProjectProperties : ProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("AAA47867-6344-4264-B36E-551B7EC511EF");

    /// <summary>
    /// Needed so that DefaultProjectPropertiesFactory, which creates instances with new T(), can
    /// use this type.
    /// </summary>
    public UnsupportedProjectProperties()
      : base(FactoryGuid)
    {
    }

    public UnsupportedProjectProperties(ICollection<Guid> projectTypeGuids, PlatformID platformId)
      : base(projectTypeGuids, platformId, FactoryGuid)
    {
    }

    public override IBuildSettings BuildSettings
    {
      get { return null; }
    }

    public override ProjectLanguage DefaultLanguage
    {
      get { return ProjectLanguage.UNKNOWN; }
    }

    public override ProjectKind ProjectKind
    {
      get { return ProjectKind.UNSUPPORTED; }
    }
  }
}
