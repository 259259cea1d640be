/*
 * Serializable XML record of a delayed commit: shelveset name, workspace name, owner and computer,
 * and a cleaned flag; ProviderId is fixed to "tfs" and excluded from serialization.
 */
using System;
using System.Xml.Serialization;
using JetBrains.SyneLio.RemoteRun;

namespace JetBrains.SyneLio.VSTS
{
  [Serializable]
  [XmlRoot("tfs-delayed-commit")]
  public class TFSDelayedCommitCookie : IDelayedCommitCookie
  {
    [XmlIgnore]
    public string ProviderId
    {
      get { return "tfs"; }
    }

    [XmlElement("IsCleaned")]
    public bool IsCleaned { get; set; }

    [XmlElement("ShelvesetName")]
    public string ShelvesetName;

    [XmlElement("WorkspaceName")]
    public string WorkspaceName;

    [XmlElement("WorkspaceOwnerName")]
    public string WorkspaceOwnerName;

    [XmlElement("WorkspaceComputerName")]
    public string WorkspaceComputerName;
  }
}
