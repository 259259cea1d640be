/*
 * Adds build settings to the common project properties. A subclass hands in its settings object,
 * and the class exposes it as BuildSettings. Cache writes and reads put the settings after the
 * common part, in the same order on both sides. Every such project reports itself as a regular
 * project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties.Common;

namespace JetBrains.ProjectModel.Properties.Managed
{
  /// <summary>
  /// Properties of a .NET project: besides the common part, its build settings, which are written
  /// to the solution cache after it.
  /// </summary>
  public abstract class ManagedProjectPropertiesBase : ProjectPropertiesBase
  {
    /// <summary>
    /// Kept for the life of the properties object. On cache load it is filled in place, not
    /// replaced.
    /// </summary>
    [NotNull] private readonly ManagedProjectBuildSettings myBuildSettings;

    protected ManagedProjectPropertiesBase([NotNull] ManagedProjectBuildSettings buildSettings, Guid factoryGuid)
      : base(factoryGuid)
    {
      myBuildSettings = buildSettings;
    }

    protected ManagedProjectPropertiesBase([NotNull] ManagedProjectBuildSettings buildSettings, ICollection<Guid> projectTypeGuids,
                                           PlatformID platformId, Guid factoryGuid)
      : base(projectTypeGuids, platformId, factoryGuid)
    {
      myBuildSettings = buildSettings;
    }

    public override IBuildSettings BuildSettings
    {
      get { return myBuildSettings; }
    }

    public override ProjectKind ProjectKind
    {
      get { return ProjectKind.REGULAR_PROJECT; }
    }

    public override void WriteProjectProperties(BinaryWriter writer)
    {
      // The common part must come first. ReadProjectProperties consumes the same bytes in the same
      // order, so swapping the two calls on either side would misalign the stream.
      base.WriteProjectProperties(writer);
      myBuildSettings.WriteBuildSettings(writer);
    }

    public override void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index)
    {
      base.ReadProjectProperties(reader, index);
      myBuildSettings.ReadBuildSettings(reader);
    }
  }
}
