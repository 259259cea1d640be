// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
// The server is not rebuilt: a "server" is a local folder named by a file: URL, holding its state as small XML files
// (server.xml, items.xml, content/, changesets/, workspaces/, shelvesets/, workitems/, projects/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Microsoft.TeamFoundation.Client
{
  public class TeamFoundationServer
  {
    private readonly Dictionary<Type, object> myServices = new Dictionary<Type, object>();

    /// <param name="url">A file: URL (or a plain folder path): the folder that holds the server's state.</param>
    public TeamFoundationServer(string url)
    {
      Uri = new Uri(url);
      if (!Uri.IsFile)
        throw new TeamFoundationServerException("Only file: URLs name a server here (the folder holding its state): " + url);
    }

    public Uri Uri { get; private set; }

    /// <summary>
    /// Throws TeamFoundationServerUnauthorizedException when the server's folder cannot be made or read.
    /// </summary>
    public void EnsureAuthenticated()
    {
      try
      {
        Directory.GetFiles(Directory.CreateDirectory(Uri.LocalPath).FullName);
      }
      catch (UnauthorizedAccessException e)
      {
        throw new TeamFoundationServerUnauthorizedException("Access to the server " + Uri + " is denied.", e);
      }
    }

    /// <summary>
    /// The client object of the given type for this server (VersionControlServer, WorkItemStore...), made once by its
    /// constructor that takes the server.
    /// </summary>
    public object GetService(Type serviceType)
    {
      EnsureAuthenticated();
      lock (myServices)
      {
        object service;
        if (!myServices.TryGetValue(serviceType, out service))
        {
          service = Activator.CreateInstance(serviceType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] {this}, null);
          myServices.Add(serviceType, service);
        }
        return service;
      }
    }
  }
}
