/*
 * Declares a contract with one read-only flag, IsMethLoaded, that callers can query.
 */
namespace JetBrains.VsIntegration.DevTen.Application.MethTest
{
  public interface IMethTestServer
  {
    bool IsMethLoaded { get; }
  }
}
