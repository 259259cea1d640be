using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// Where an item is kept in a version control: the version control's id, its server's url and the item's path on that
  /// server, written as "vcs:server-url path".
  /// </summary>
  public sealed class VcsUri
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

    public override string ToString()
    {
      return myVcs + ":" + myServerUrl + " " + myPath;
    }
  }
}
