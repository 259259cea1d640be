using System;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// A binding between two properties, seen without their value types.
  /// </summary>
  public interface IPropertyBinding : IDisposable
  {
    DataFlowDirection Direction { get; set; }
    IUntypedProperty Source { get; }
    IUntypedProperty Target { get; }
    object SourceCookie { get; set; }
    object TargetCookie { get; set; }
    object Tag { get; set; }
    void CopySourceToTarget();
    void CopyTargetToSource();
  }

  /// <summary>
  /// A binding that copies values between a source and a target property through converters.
  /// </summary>
  public interface IPropertyBinding<TSource, TTarget> : IPropertyBinding
  {
    new IProperty<IProperty<TSource>> Source { get; }
    new IProperty<IProperty<TTarget>> Target { get; }
    IPropertyBinding AsUntyped { get; }
  }
}
