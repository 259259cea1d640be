/*
 * Holds two values of T and returns the first for an index of true and the second for false.
 */
namespace JetBrains.Util
{
  public struct Alternative<T>
  {
    private readonly T myForTrue;
    private readonly T myForFalse;

    public Alternative(T forTrue, T forFalse)
    { myForTrue = forTrue; myForFalse = forFalse; }

    public T this[bool value] {
      get {
        if (!value) return myForFalse;
        return myForTrue;
      }
    }
  }
}
