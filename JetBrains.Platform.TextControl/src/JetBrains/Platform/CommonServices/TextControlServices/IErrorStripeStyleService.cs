using JetBrains.TextControl.BaseImpl.ErrorStripeProto;

namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// Holds the current look of the error stripes (where they stand, their background); the
  /// settings component replaces it when the settings change, the stripes read it when they paint.
  /// </summary>
  public interface IErrorStripeStyleService
  {
    ErrorStripeStyle Style { get; set; }
  }
}
