using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Thrown where things that must come one after another depend on each other in a cycle.
  /// </summary>
  public class CyclicDependencyException : Exception
  {
    public CyclicDependencyException(string message)
      : base(message)
    {
    }
  }
}
