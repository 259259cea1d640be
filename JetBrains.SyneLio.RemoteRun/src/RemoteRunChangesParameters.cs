using System.Collections.Generic;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The parameters of a pre-tested commit: its changes are to be committed once the personal build passes.
  /// </summary>
  public class RemoteRunChangesParameters : ParametersBag, ICommitParameters, IRemoteRunChangesParameters
  {
    private readonly VcsChange[] myPendingChanges;
    private readonly string myComment;

    public RemoteRunChangesParameters(IEnumerable<VcsChange> pendingChanges, string comment)
    {
      myPendingChanges = new List<VcsChange>(pendingChanges).ToArray();
      myComment = comment;
    }

    public IEnumerable<VcsChange> PendingChanges
    {
      get { return myPendingChanges; }
    }

    public string Comment
    {
      get { return myComment; }
    }

    public bool IsCommitPossible
    {
      get { return true; }
    }
  }
}
