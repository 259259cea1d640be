/*
 * Named priority values that rise tenfold from EnvironmentReady to UserSuspend to Licensing.
 */
namespace JetBrains.Application.Env
{
  public static class ProductCanBeStartedPriorityThresholds
  {
    public static readonly double EnvironmentReady = 10;
    public static readonly double UserSuspend = 100;
    public static readonly double Licensing = 1000;
  }
}
