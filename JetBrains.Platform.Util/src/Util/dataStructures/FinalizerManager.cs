/*
 * Holds one shared Statistics instance allocated under the name Finalizer.
 */
namespace JetBrains.Util.dataStructures
{
  public static class FinalizerManager
  {
    public static readonly Statistics Statistics = Statistics.Allocate("Finalizer");
  }
}
