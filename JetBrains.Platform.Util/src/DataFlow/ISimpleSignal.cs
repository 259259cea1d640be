namespace JetBrains.DataFlow
{
  /// <summary>
  /// A signal without payload: fired with true.
  /// </summary>
  public interface ISimpleSignal : ISignal<bool>
  {
    void Fire();
  }
}
