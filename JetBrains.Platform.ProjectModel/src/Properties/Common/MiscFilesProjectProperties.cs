using System;
using System.IO;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Properties.Common
{
  /// <summary>
  /// Properties of the miscellaneous files project, which holds files opened from outside the solution. It has no type guids, platform or configuration, so nothing of it is written to the
  /// solution cache.
  /// </summary>
  public class MiscFilesProjectProperties : ProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("D1F72D94-3968-4DDD-BBDB-D517744B87C1");

    public MiscFilesProjectProperties()
      : base(FactoryGuid)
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
      get { return ProjectKind.MISC_FILES_PROJECT; }
    }

    public override void WriteProjectProperties(BinaryWriter writer)
    {
    }

    public override void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index)
    {
    }
  }
}
