using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.DataFlow.StandardPreconditions
{
  /// <summary>
  /// An object that can be bound to one thread for a lifetime; use from another thread then fails.
  /// </summary>
  public interface IThreadAffinityPrecondition
  {
    void AffineToThread([NotNull] Lifetime lifetime, [NotNull] Thread thread);
  }
}
