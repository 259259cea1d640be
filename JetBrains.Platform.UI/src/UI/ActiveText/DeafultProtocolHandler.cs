/*
 * Handles links declared under protocol "*" by passing the whole link string unchanged to
 * UIApplication.OpenUri; the host argument given by the navigator is ignored.
 */
using JetBrains.ActionManagement;
using JetBrains.CommonControls.ActiveRichText;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.ActiveText
{
  [ProtocolHandler(Protocol = "*")]
  public class DeafultProtocolHandler : IProtocolHandler
  {
    private readonly UIApplication myUIApplication;

    public DeafultProtocolHandler(UIApplication uiApplication)
    {
      myUIApplication = uiApplication;
    }

    public void Navigate(string link, object host)
    {
      myUIApplication.OpenUri(link);
    }
  }
}
