using System;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// Where an item is kept in a version control: the version control's id, its server's url and the item's path on that
  /// server, written as "vcs:server-url path"; two uris are equal when the three parts are.
  /// </summary>
  public sealed class VcsUri : IEquatable<VcsUri>
  {
    private readonly string myVcs;
    private readonly string myServerUrl;
    private readonly string myPath;

    private VcsUri(string vcs, string serverUrl, string path)
    {
      myVcs = vcs;
      myServerUrl = serverUrl;
      myPath = path;
    }

    [NotNull]
    public static VcsUri Create([NotNull] string vcs, [NotNull] string serverUrl, [NotNull] string path)
    {
      return new VcsUri(vcs, serverUrl, path);
    }

    public bool Equals(VcsUri other)
    {
      return other != null && myVcs == other.myVcs && myServerUrl == other.myServerUrl && myPath == other.myPath;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as VcsUri);
    }

    public override int GetHashCode()
    {
      return ToString().GetHashCode();
    }

    public override string ToString()
    {
      return myVcs + ":" + myServerUrl + " " + myPath;
    }
  }
}
