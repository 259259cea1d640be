using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The changes of a personal build, its comment and the providers' extra parameters.
  /// </summary>
  public interface IRemoteRunChangesParameters : IParametersReadBag
  {
    [NotNull]
    IEnumerable<VcsChange> PendingChanges { get; }

    string Comment { get; }
  }
}
