using System.Drawing;
using System.Windows.Forms;
using JetBrains.TextControl.BaseImpl.ErrorStripeProto;

namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// The one error stripe style service of the process, shared by the standalone stripes and the
  /// stripes in the IDE's editors.
  /// </summary>
  public static class SErrorStripeStyleService
  {
    private static readonly IErrorStripeStyleService ourInstance = new ErrorStripeStyleService();

    public static IErrorStripeStyleService GetInstance()
    {
      return ourInstance;
    }

    /// <summary>
    /// Until the settings give a style: at the right (the default anchoring), on the system's
    /// scroll bar color.
    /// </summary>
    private sealed class ErrorStripeStyleService : IErrorStripeStyleService
    {
      private volatile ErrorStripeStyle myStyle = new ErrorStripeStyle(false, () => new SolidBrush(SystemColors.ScrollBar), AnchorStyles.Right);

      public ErrorStripeStyle Style
      {
        get { return myStyle; }
        set { myStyle = value; }
      }
    }
  }
}
