using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Properties.Common
{
  /// <summary>
  /// Properties of a project whose language the model does not know (e.g. a C++ or F# project): its items are kept, it gets no implicit references.
  /// </summary>
  public class UnknownProjectProperties : ProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("8CD35146-267D-4529-BE4A-5FE4AA5221A6");

    public UnknownProjectProperties()
      : base(FactoryGuid)
    {
    }

    public UnknownProjectProperties(ICollection<Guid> projectTypeGuids, PlatformID platformId)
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
      get { return ProjectKind.REGULAR_PROJECT; }
    }
  }
}
