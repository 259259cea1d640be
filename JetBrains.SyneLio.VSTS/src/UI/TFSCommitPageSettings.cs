/*
 * Holds the commit page's per-solution settings, serialized to XML: the currently selected work
 * item query, the history of selected queries, and an identifier for the persisted record.
 */
using System;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.SyneLio.RemoteRun.Settings;
using JetBrains.SyneLio.Utils.Datastructures;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.PerSolution;

namespace JetBrains.SyneLio.VSTS.UI
{
  /// <summary>
  /// Commit parameters page settings.
  /// </summary>
  [Serializable]
  [XmlRoot("TFSCommitPageSettings")]
  [PersistPerSolution("JetBrains.SyneLio.VSTS.TFSCommitPageSettings")]
  [DelayedCommitSetting]
  public class TFSCommitPageSettings : IPersistable
  {
    [XmlElement("PersistenceId")]
    public Guid PersistenceId { get; set; }

    [XmlAttribute("selected-query-guid")]
    public Guid SelectedQueryGUID { get; set; }

    /// <summary>
    /// Initialized here so the history can be appended to even before any stored settings are
    /// loaded.
    /// </summary>
    [XmlElement("query-history")]
    public SerializableList<Guid> SelectedQueryHistory = new SerializableList<Guid>();

    [UsedImplicitly]
    public TFSCommitPageSettings()
    {
      // Each new instance gets a fresh identifier; when settings are loaded from XML, the
      // serializer replaces it with the stored value after the constructor runs.
      PersistenceId = Guid.NewGuid();
    }
  }
}
