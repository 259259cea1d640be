/*
 * A signal with no meaningful payload: a bool signal whose parameterless Fire always sends true.
 * The shortest constructor uses the eternal lifetime, and string ids are wrapped in a PropertyId.
 */
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [System.Diagnostics.DebuggerStepThrough]
  public sealed class SimpleSignal : Signal<bool>, ISimpleSignal
  {
    public SimpleSignal(string id) : this(EternalLifetime.Instance, new PropertyId<bool>(id)) {}

    public SimpleSignal(Lifetime lifetime, string id) : this(lifetime, new PropertyId<bool>(id)) {}

    public SimpleSignal(Lifetime lifetime, PropertyId<bool> id, ILogger logger = null) : base(lifetime, id, logger) {}

    public void Fire()
    {
      // The payload is always true.
      Fire(true);
    }
  }
}
