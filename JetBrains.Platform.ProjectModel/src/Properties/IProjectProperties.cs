using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// What a project is (kind, language, type guids, platform) and how it builds; written to and
  /// read from the solution cache by the factory whose guid it carries.
  /// </summary>
  public interface IProjectProperties
  {
    IProjectConfiguration ActiveConfiguration { get; set; }
    IBuildSettings BuildSettings { get; }
    IEnumerable<Guid> ProjectTypeGuids { get; }
    PlatformID PlatformId { get; }
    ProjectLanguage DefaultLanguage { get; }
    ProjectKind ProjectKind { get; }
    Guid OwnerFactoryGuid { get; }

    void WriteProjectProperties(BinaryWriter writer);
    void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index);
    bool UpdateFrom(IProjectProperties properties);
  }
}
