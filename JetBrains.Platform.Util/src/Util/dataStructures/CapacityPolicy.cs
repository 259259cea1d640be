namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// How much room a value range gets: just its items, or a Fibonacci size to grow into.
  /// </summary>
  public enum CapacityPolicy
  {
    ExactFit,
    FibGrow
  }
}
