using JetBrains.Annotations;

namespace JetBrains.DataFlow.StandardPreconditions
{
  /// <summary>
  /// An object that can be locked for a lifetime, so only the holder of the token may change it.
  /// </summary>
  public interface IReadOnlyPrecondition
  {
    void LockReadOnly([NotNull] Lifetime lifetime, ReadonlyToken token);
  }
}
