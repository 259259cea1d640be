/*
 * Global settings for the dotCover integration, persisted as XML under the root
 * DotCoverIntegrationOptionsData. A new instance gets a fresh random persistence id, starts
 * enabled and stores snapshots in the user's temp folder. The cache folder is written as the
 * element SnapshotCacheHomeDir, not under its property name.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.Global;

namespace JetBrains.SyneLio.DotCoverIntegration.Options {

  [Serializable]
  [XmlRoot("DotCoverIntegrationOptionsData")]
  [PersistGlobal("DotCoverIntegrationOptionsData")]
  public class DotCoverIntegrationOptionsData: IJetPluginOptions, IPersistable {

    [UsedImplicitly]
    public DotCoverIntegrationOptionsData() {
      PersistenceId = Guid.NewGuid();
      Enabled = true;
      CacheHomeDir = Path.GetTempPath();
    }

    [XmlElement("PersistenceId")]
    public Guid PersistenceId { get; set; }

    [XmlElement("Enabled")]
    public bool Enabled { get; set; }

    [XmlElement("SnapshotCacheHomeDir")]
    public string CacheHomeDir { get; set; }
  }
}
