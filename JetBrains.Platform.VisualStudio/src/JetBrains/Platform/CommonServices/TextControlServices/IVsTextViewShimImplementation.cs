namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// The shared text view as an IDE version implements it; <see cref="Init"/> is called once, right
  /// after its factory created it.
  /// </summary>
  public interface IVsTextViewShimImplementation : IVsTextViewShared2
  {
    void Init();
  }
}
