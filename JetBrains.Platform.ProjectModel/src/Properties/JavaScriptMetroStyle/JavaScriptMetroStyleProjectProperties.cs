/*
 * Describes a JavaScript Windows Store project: it has no build settings and no known language,
 * yet it counts as a regular project rather than an unsupported one and keeps its type guids and
 * platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties.Common;

namespace JetBrains.ProjectModel.Properties.JavaScriptMetroStyle
{
  /// <summary>
  /// Properties of a JavaScript Windows Store (WinJS) project.
  /// </summary>
  public class JavaScriptMetroStyleProjectProperties : ProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("ABFDBED3-4058-4EF7-9E73-5D98CA982B29");

    /// <summary>
    /// The parameterless form meets the new() constraint that DefaultProjectPropertiesFactory uses
    /// when it reads properties back from the solution cache.
    /// </summary>
    public JavaScriptMetroStyleProjectProperties()
      : base(FactoryGuid)
    {
    }

    public JavaScriptMetroStyleProjectProperties(ICollection<Guid> projectTypeGuids, PlatformID platformId)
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
