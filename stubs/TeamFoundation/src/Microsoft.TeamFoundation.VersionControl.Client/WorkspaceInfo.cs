// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// What the computer's workspace cache knows of a workspace: name, owner, server and mapped local folders.
  /// </summary>
  public sealed class WorkspaceInfo
  {
    internal WorkspaceInfo(XElement data)
    {
      Name = (string) data.Attribute("name");
      OwnerName = (string) data.Attribute("owner");
      ServerUri = new Uri((string) data.Attribute("server"));
    }

    public string Name { get; private set; }

    public string OwnerName { get; private set; }

    public Uri ServerUri { get; private set; }

    public Workspace GetWorkspace(TeamFoundationServer server)
    {
      return ((VersionControlServer) server.GetService(typeof (VersionControlServer))).GetWorkspace(Name, OwnerName);
    }
  }
}
