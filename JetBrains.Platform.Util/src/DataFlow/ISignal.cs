using System;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// An event: sinks advised for a lifetime get each fired value.
  /// </summary>
  public interface ISignal<TValue> : IDisposable
  {
    PropertyId<TValue> Id { get; }
    IProperty<TValue> Property { get; }
    IUntypedSignal AsUntyped { get; }
    void Advise([NotNull] Lifetime lifetime, [NotNull] Action<TValue> handler);
    void Fire(TValue value);
    void Fire(TValue value, [CanBeNull] object cookie);
  }
}
