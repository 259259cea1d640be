namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// Handles a request for the tooltip of an error stripe.
  /// </summary>
  public delegate void ErrorStripeTooltipEventHandler(object sender, ErrorStripeTooltipEventArgs args);
}
