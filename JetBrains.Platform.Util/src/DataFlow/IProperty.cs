using System;
using System.ComponentModel;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// A value with change notification: before-change (may veto) and change signals carrying old and new values.
  /// </summary>
  public interface IProperty<TValue> : IHaveUntypedProperty, IDisposable, INotifyPropertyChanged, INotifyPropertyChanging
  {
    ISignal<BeforePropertyChangedEventArgs<TValue>> BeforeChange { get; }
    ISignal<PropertyChangedEventArgs<TValue>> Change { get; }
    event EventHandler Disposed;
    new PropertyId<TValue> Id { get; }
    bool IsNullValueAllowed { get; }
    TValue Value { get; set; }
    TValue GetValue();
    TValue GetValue(object cookie);
    bool SetValue(TValue value);
    bool SetValue(TValue value, object cookie);
  }
}
