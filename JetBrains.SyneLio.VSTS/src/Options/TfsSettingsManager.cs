/*
 * Keeps one per-solution on/off flag for TFS support, stored through the persistence manager. On
 * construction, the stored data is loaded with a default built from the Visual Studio version, and
 * a true flag is kept only if a TFS workspace can be located. Changing SupportEnabled stores the
 * data at once. Save is also registered as a lifetime action, and no save is made once the
 * lifetime is terminated.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.PerSolution;

namespace JetBrains.SyneLio.VSTS.Options
{
  [Serializable]
  [System.Xml.Serialization.XmlRoot("TfsSettingsData")]
  [PersistPerSolutionAttribute("SyneLio.VSTS.TfsSettingsData")]
  public class TfsSettingsData : IPersistable
  {
    /// <summary>
    /// Each new instance, the default included, gets a fresh random PersistenceId.
    /// </summary>
    public TfsSettingsData()
    {
      PersistenceId = Guid.NewGuid();
    }

    [System.Xml.Serialization.XmlElement("PersistenceId")]
    public Guid PersistenceId { get; set; }

    [System.Xml.Serialization.XmlElement("Enabled")]
    public bool Enabled { get; set; }

    public static TfsSettingsData GetDefault(Version vsVersion)
    {
      // Example: a major version of 9 gives Enabled = true, and 10 or above gives false.
      return new TfsSettingsData { Enabled = vsVersion.Major < 10 };
    }
  }

  [SolutionComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.TEST)]
  public class TfsSettingsManager : ITfsSettings
  {
    private readonly Lifetime myLifetime;
    private readonly IPersistenceManager myPersistence;
    private readonly TfsSettingsData myData;

    public TfsSettingsManager(Lifetime lifetime, TfsWorkspaceLocator workspaceLocator, IPersistenceManager persistence, VsIntegrationHelper vsIntegration)
    {
      myLifetime = lifetime;
      myPersistence = persistence;
      myData = persistence.LoadSingle(TfsSettingsData.GetDefault(vsIntegration.VsVersion2));
      // A stored true becomes false when no workspace is found, and that change is written by the
      // next Save. A stored false is never switched on here.
      if (myData.Enabled)
      {
        myData.Enabled = workspaceLocator.GetWorkspace() != null;
      }

      lifetime.AddAction(Save);
    }

    public bool SupportEnabled
    {
      get { return myData != null && myData.Enabled; }
      set
      {
        // Once the lifetime is terminated, setting the flag does nothing.
        if (myData == null || myLifetime.IsTerminated) return;
        myData.Enabled = value;
        Save();
      }
    }

    void Save()
    {
      if (myLifetime.IsTerminated) return;
      myPersistence.Store(myData);
    }
  }
}
