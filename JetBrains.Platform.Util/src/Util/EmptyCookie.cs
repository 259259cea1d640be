using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Nothing action that can be returned when nothing actually has to be done. Useful as return value of some methods.
  /// </summary>
  public sealed class EmptyCookie : IDisposable
  {
    public void Dispose()
    {
    }
  }
}
