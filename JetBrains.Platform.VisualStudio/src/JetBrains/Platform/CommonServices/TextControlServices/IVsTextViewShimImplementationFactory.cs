namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// Creates the shared text view for a raw editor view; each IDE version registers its own with
  /// <see cref="SVsTextViewShimImplementationFactoryService"/>.
  /// </summary>
  public interface IVsTextViewShimImplementationFactory
  {
    IVsTextViewShimImplementation CreateInstance(Microsoft.VisualStudio.TextManager.Interop.IVsTextView vsTextViewRaw);
  }
}
