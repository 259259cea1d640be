using System;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// A signal seen without its argument type.
  /// </summary>
  public interface IUntypedSignal
  {
    PropertyId Id { get; }
    IUntypedProperty Property { get; }
    Type ArgumentType { get; }
    void Advise(Action<object> action, Lifetime lifetime);
    void Fire(object value, object cookie);
  }
}
