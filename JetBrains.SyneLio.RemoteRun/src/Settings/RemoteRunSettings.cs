using System;
using System.Xml.Serialization;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.Persistence.Xml.Global;

namespace JetBrains.SyneLio.RemoteRun.Settings
{
  /// <summary>
  /// Where the personal builds go: the build server's url, the same for all solutions.
  /// </summary>
  [Serializable]
  [XmlRoot("RemoteRunSettings")]
  [PersistGlobal("JetBrains.SyneLio.RemoteRun.RemoteRunSettings")]
  public class RemoteRunSettings : IPersistable
  {
    public RemoteRunSettings()
    {
      PersistenceId = Guid.NewGuid();
      BuildServerUrl = "http://localhost:8111/";
    }

    [XmlElement("PersistenceId")]
    public Guid PersistenceId { get; set; }

    [XmlElement("BuildServerUrl")]
    public string BuildServerUrl { get; set; }
  }
}
