namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The one changelist of a version control that has none of its own: all its pending changes, under the given name.
  /// </summary>
  public class FakeVCSChangelist : IVCSChangelist
  {
    private readonly string myName;

    public FakeVCSChangelist(string name)
    {
      myName = name;
    }

    public string Name
    {
      get { return myName; }
    }
  }
}
