using System;

namespace JetBrains.Util {

  /// <summary> 
  /// An <see cref="Action">action</see> that does nothing. 
  /// </summary> 
  public static class EmptyAction
  {
    /// <summary>
    /// <see cref="EmptyAction">Empty action</see> instance.
    /// </summary>
    public static readonly Action Instance = delegate {};
  }

  /// <summary> 
  /// An <see cref="Action{T}">action</see> that does nothing. 
  /// </summary> 
  public static class EmptyAction<T>
  {
    /// <summary> 
    /// <see cref="EmptyAction{T}">Empty action</see> instance. 
    /// </summary> 
    public static readonly Action<T> Instance = delegate {};
  }

  /// <summary> 
  /// An <see cref="Action{T1, T2}">action</see> that does nothing. 
  /// </summary> 
  public static class EmptyAction<T1, T2>
  {
    /// <summary> 
    /// <see cref="EmptyAction{T1, T2}">Empty action</see> instance. 
    /// </summary> 
    public static readonly Action<T1, T2> Instance = delegate {};
  }
}
