namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// A shared text view whose error stripe asks for tooltips as the mouse moves over it.
  /// </summary>
  public interface IVsTextViewShared2 : IVsTextViewShared
  {
    event ErrorStripeTooltipEventHandler ErrorStripeTooltipRequested;
  }
}
