using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Properties;
using Microsoft.VisualStudio.Shell.Interop;
using PlatformID = JetBrains.ProjectModel.PlatformID;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Makes the properties of the IDE's projects of the kinds it knows; the project model's extensions
  /// (see <see cref="ProjectModelExtensionsContainer"/>) provide them.
  /// </summary>
  public interface IProjectPropertiesFactoryVs
  {
    bool IsApplicable([NotNull] IVsHierarchy hierarchy, Guid projectTypeGuid, [NotNull] ICollection<Guid> projectTypeGuids, [CanBeNull] PlatformID platformId);

    /// <summary>
    /// The properties of the project, or null when this factory cannot make them.
    /// </summary>
    [CanBeNull]
    IProjectProperties CreateProjectProperties([NotNull] IVsHierarchy hierarchy, Guid projectTypeGuid, [NotNull] ICollection<Guid> projectTypeGuids,
      [CanBeNull] PlatformID platformId, [CanBeNull] TargetPlatformData targetPlatformData);
  }
}
