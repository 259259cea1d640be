/*
 * Keeps the per-solution flag that turns TFS support on or off. TfsSettingsData is the persisted
 * record, and TfsSettingsManager loads it with a default chosen by the Visual Studio version. The
 * manager clears the flag when no workspace is found, stores the record on every change, and
 * registers a store with its lifetime.
 */
using System;
using System.Xml.Serialization;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.PerSolution;
using JetBrains.Util;

namespace JetBrains.SyneLio.VSTS.Options
{
  [Serializable]
  [PersistPerSolution("SyneLio.VSTS.TfsSettingsData")]
  [XmlRoot("TfsSettingsData")]
  public class TfsSettingsData : IPersistable
  {
    public TfsSettingsData()
    {
      PersistenceId = Guid.NewGuid();
    }

    [XmlElement("PersistenceId")]
    public Guid PersistenceId { get; set; }

    [XmlElement("Enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Example: major version 9 gives Enabled true, while 10 or higher gives false.
    /// </summary>
    public static TfsSettingsData GetDefault(Version vsVersion)
    {
      return new TfsSettingsData
        {
          Enabled = vsVersion.Major < 10
        };
    }
  }

  [SolutionComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.TEST)]
  public class TfsSettingsManager : ITfsSettings
  {
    private readonly Lifetime myLifetime;
    private readonly IPersistenceManager myPersistence;
    private readonly TfsSettingsData myData;

    public TfsSettingsManager(
      Lifetime lifetime,
      TfsWorkspaceLocator workspaceLocator,
      IPersistenceManager persistence,
      VsIntegrationHelper vsIntegration)
    {
      myLifetime = lifetime;
      myPersistence = persistence;
      myData = persistence.LoadSingle(TfsSettingsData.GetDefault(vsIntegration.VsVersion2));
      // Disable TFS if no current workspace exists
      if (myData.Enabled)
        myData.Enabled = workspaceLocator.GetWorkspace() != null;
      // Registers Save with the lifetime so the record is stored again when it ends.
      lifetime.AddAction(Save);
    }

    public bool SupportEnabled
    {
      get { return myData != null && myData.Enabled; }
      set
      {
        if (myData == null)
          return;
        // After termination a new value is dropped entirely, not just left unsaved.
        if (myLifetime.IsTerminated)
          return;
        myData.Enabled = value;
        Save();
      }
    }

    private void Save()
    {
      if (myLifetime.IsTerminated)
        return;
      myPersistence.Store(myData);
    }
  }
}
