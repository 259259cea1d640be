// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// The pending changes of one workspace or one shelveset.
  /// </summary>
  public class PendingSet
  {
    internal PendingSet(PendingChange[] pendingChanges)
    {
      PendingChanges = pendingChanges;
    }

    public PendingChange[] PendingChanges { get; private set; }
  }
}
