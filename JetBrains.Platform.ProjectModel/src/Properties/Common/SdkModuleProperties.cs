/*
 * Properties for SDK module projects. They have no build settings, an unknown language and the
 * SDK_MODULE kind, and they serialize only their TargetPlatformData instead of the base format.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Properties.Common
{
  public class SdkModuleProperties : ProjectPropertiesBase, ISdkConsumerProperties
  {
    private TargetPlatformData myTargetPlatformData;

    public SdkModuleProperties(TargetPlatformData targetPlatformData)
      : base(EmptyList<Guid>.InstanceList, null, Guid.Empty)
    {
      myTargetPlatformData = targetPlatformData;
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
      get { return ProjectKind.SDK_MODULE; }
    }

    public override void WriteProjectProperties(BinaryWriter writer)
    {
      // A null value is written in an empty form so the reader can always read a
      // TargetPlatformData.
      if (TargetPlatformData == null)
        TargetPlatformData.WriteEmpty(writer);
      else
        TargetPlatformData.Write(writer);
    }

    public override void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index)
    {
      var targetPlatformData = new TargetPlatformData();
      targetPlatformData.Read(reader);
      // Empty data read from the stream leaves the current value unchanged.
      if (!targetPlatformData.IsEmpty)
        myTargetPlatformData = targetPlatformData;
    }

    public TargetPlatformData TargetPlatformData
    {
      get { return myTargetPlatformData; }
    }
  }
}
