using System;
using System.IO;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Properties.Common
{
  /// <summary>
  /// Properties of the solution project, which holds the solution's own items (the solution file and solution items). It has no type guids, platform or configuration, so nothing of it is written to the
  /// solution cache.
  /// </summary>
  public class SolutionProjectProperties : ProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("CC48C6E0-B3F2-4A77-9031-F576258C3A54");

    public SolutionProjectProperties()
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
      get { return ProjectKind.SOLUTION_PROJECT; }
    }

    public override void WriteProjectProperties(BinaryWriter writer)
    {
    }

    public override void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index)
    {
    }
  }
}
