using System;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// A property seen without its value type.
  /// </summary>
  public interface IUntypedProperty : IHaveUntypedProperty
  {
    IUntypedSignal BeforeChange { get; }
    IUntypedSignal Change { get; }
    PropertyId Id { get; }
    Type PropertyType { get; }
    object AsTyped { get; }
    object GetValue(object cookie = null);
    bool SetValue(object value, object cookie = null);
  }
}
