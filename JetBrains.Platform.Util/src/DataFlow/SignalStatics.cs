/*
 * Holds a replaceable factory that creates a SequentialLifetimes for a given lifetime.
 */
namespace JetBrains.DataFlow
{
  internal class SignalStatics
  {
    internal static System.Func<Lifetime, SequentialLifetimes> SequentialLifetimesFactory = lifetime => new SequentialLifetimes(lifetime);
  }
}
