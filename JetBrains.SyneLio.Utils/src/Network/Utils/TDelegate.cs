namespace JetBrains.SyneLio.Network.Utils
{
  /// <summary>
  /// A call that returns a value, to be run on another thread.
  /// </summary>
  public delegate T TDelegate<T>();
}
