/*
 * Exposes one untyped signal tied to the current instance key.
 */
using JetBrains.DataFlow;

namespace JetBrains.SyneLio.Common
{
  public interface IInstanceKeyTracker
  {
    IUntypedSignal CurrentKeyRaisingFront { get; }
  }
}
