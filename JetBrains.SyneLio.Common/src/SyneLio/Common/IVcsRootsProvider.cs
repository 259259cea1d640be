using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Progress;

namespace JetBrains.SyneLio.Common
{
  ///<summary>
  /// Represents VCS roots config containing in solution.
  ///</summary>
  public interface IVcsRootsProvider
  {
    /// <summary>
    /// Never returns null; an empty sequence means no roots were found.
    /// </summary>
    [NotNull]
    IEnumerable<string> GetRootUris([NotNull] IProgressIndicator progress);
  }
}
