using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties.Common;

namespace JetBrains.ProjectModel.Properties.WebSite
{
  /// <summary>
  /// Properties of a web site (a folder of pages without a project file, or a project flagged to be
  /// treated as one in tests): the language its code is written in.
  /// </summary>
  public class WebSiteProjectProperties : ProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("AFE50FC5-090C-4BE4-AE33-18AD0C9D91D0");

    private ProjectLanguage myLanguage;

    public WebSiteProjectProperties()
      : base(FactoryGuid)
    {
    }

    public WebSiteProjectProperties(ICollection<Guid> projectTypeGuids, PlatformID platformId, ProjectLanguage language)
      : base(projectTypeGuids, platformId, FactoryGuid)
    {
      myLanguage = language;
    }

    public override IBuildSettings BuildSettings
    {
      get { return null; }
    }

    public override ProjectLanguage DefaultLanguage
    {
      get { return myLanguage; }
    }

    public override ProjectKind ProjectKind
    {
      get { return ProjectKind.WEB_SITE; }
    }

    public override void WriteProjectProperties(BinaryWriter writer)
    {
      base.WriteProjectProperties(writer);
      writer.Write((byte) myLanguage);
    }

    public override void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index)
    {
      base.ReadProjectProperties(reader, index);
      myLanguage = (ProjectLanguage) reader.ReadByte();
    }

    public override bool UpdateFrom(IProjectProperties properties)
    {
      var that = properties as WebSiteProjectProperties;
      return that != null && that.myLanguage == myLanguage && base.UpdateFrom(properties);
    }
  }
}
