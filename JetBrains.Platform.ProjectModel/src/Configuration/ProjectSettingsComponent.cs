/*
 * Reads legacy per-project settings from XML files on disk and hands them to the base settings
 * component for deserialization. The base class calls OnLoadSettingsXmlBag, which looks up the
 * user-scope file first and then the project-scope file. Each file is loaded by
 * GetSettingsDocument, which treats a missing path, a missing file or any load error alike and
 * returns null. Only the User and Project scopes are reported as valid.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Application;
using JetBrains.Application.Configuration;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Configuration
{
  [Obsolete]
  public class ProjectSettingsComponent : SettingsComponentBase
  {
    private readonly IProject myProject;
    private static readonly XmlExternalizationScope[] ourValidXmlExternalizationScopes = new[] {XmlExternalizationScope.User, XmlExternalizationScope.Project};

    public ProjectSettingsComponent(IProject project, ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
      myProject = project;
    }

    protected override bool OnLoadSettingsXmlBag(Action<XmlDocument, XmlExternalizationScope> funcDeserializeXmlBag)
    {
      // The user document is passed to the callback before the project document, so the
      // deserializer always sees them in that order.
      XmlDocument userDoc = GetSettingsDocument(XmlExternalizationScope.User);
      if (userDoc != null)
        funcDeserializeXmlBag(userDoc, XmlExternalizationScope.User);

      XmlDocument projDoc = GetSettingsDocument(XmlExternalizationScope.Project);
      if (projDoc != null)
        funcDeserializeXmlBag(projDoc, XmlExternalizationScope.Project);

      // True when at least one of the two files was loaded, even if the other was absent or
      // unreadable.
      return (userDoc != null || projDoc != null);
    }

    protected override ICollection<XmlExternalizationScope> ValidXmlExternalizationScopes
    {
      get { return ourValidXmlExternalizationScopes; }
    }

    private XmlDocument GetSettingsDocument(XmlExternalizationScope scope)
    {
      FileSystemPath projectFilePath = ProjectSettingsStorageBase.GetLegacySettingsFilePath(myProject,
        scope, PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>());
      if (projectFilePath == null)
        return null;
      if (!projectFilePath.ExistsFile)
        return null;

      try
      {
        XmlDocument doc = new XmlDocument();
        // With no resolver, loading does not fetch external DTDs or entities referenced by the
        // file.
        doc.XmlResolver = null;
        doc.Load(projectFilePath.FullPath);

        return doc;
      }
      catch
      {
      }

      // Reached when the load throws, so a corrupt file gives the same null as a missing one.
      return null;
    }
  }
}
