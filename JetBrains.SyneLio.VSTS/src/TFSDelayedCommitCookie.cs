/*
 * Serializable XML record of a TFS delayed commit. It holds the shelveset name, the workspace's
 * name, owner and computer, and an IsCleaned flag.
 */
#region

using System;
using JetBrains.SyneLio.RemoteRun;
using System.Xml.Serialization;

#endregion

namespace JetBrains.SyneLio.VSTS
{
  [Serializable]
  [XmlRoot("tfs-delayed-commit")]
  public class TFSDelayedCommitCookie : IDelayedCommitCookie
  {
    [XmlElement("ShelvesetName")]
    public string ShelvesetName;

    [XmlElement("WorkspaceName")]
    public string WorkspaceName;

    [XmlElement("WorkspaceOwnerName")]
    public string WorkspaceOwnerName;

    [XmlElement("WorkspaceComputerName")]
    public string WorkspaceComputerName;

    /// <summary>
    /// Fixed at "tfs", the same scheme TFSChange puts in its URIs. XmlIgnore keeps it out of the
    /// XML.
    /// </summary>
    [XmlIgnore]
    public string ProviderId
    {
      get { return "tfs"; }
    }

    [XmlElement("IsCleaned")]
    public bool IsCleaned { get; set; }
  }
}
