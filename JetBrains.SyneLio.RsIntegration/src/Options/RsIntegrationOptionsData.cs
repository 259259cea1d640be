/*
 * Defines the integration settings record, which is serialized to XML under the
 * RsIntegrationOptionsData root and persisted globally, holding an identifier and an enabled flag.
 */
using System;
using System.Xml.Serialization;

using JetBrains.Annotations;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.Global;

namespace JetBrains.SyneLio.RsIntegration.Options
{
  [Serializable]
  [XmlRoot("RsIntegrationOptionsData")]
  [PersistGlobal("RsIntegrationOptionsData")]
  public class RsIntegrationOptionsData : IJetPluginOptions, IPersistable
  {
    [UsedImplicitly]
    public RsIntegrationOptionsData()
    {
      // XmlSerializer calls this constructor before reading elements, so stored values replace
      // these defaults, and a missing Enabled element leaves integration on.
      PersistenceId = Guid.NewGuid();
      Enabled = true;
    }

    // An integration option record should have a persistence id

    [XmlElement("PersistenceId")]
    public Guid PersistenceId { get; set; }

    [XmlElement("Enabled")]
    public bool Enabled { get; set; }
  }
}
