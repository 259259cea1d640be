using System;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// Passed by reference between application domains, and never released by the remoting lease:
  /// the proxy works as long as both domains live.
  /// </summary>
  public class EternalMarshalByRef : MarshalByRefObject
  {
    public override object InitializeLifetimeService()
    {
      return null;
    }
  }
}
