/*
 * Reports the culture of the Visual Studio UI, which is read once when the object is constructed
 * from the host locale service.
 */
using System.Globalization;
using JetBrains.Application;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Application
{
  public class VsHostCulture : HostCulture
  {
    private readonly CultureInfo myHostCulture;

    public VsHostCulture(IUIHostLocale uiHostLocale)
    {
      uint lcid;
      // GetUILocale returns an HRESULT; nonzero means failure, so the current UI culture is used,
      // otherwise the returned LCID picks the culture.
      myHostCulture = uiHostLocale.GetUILocale(out lcid) != 0 ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo((int)lcid);
    }

    public override CultureInfo Culture
    {
      get { return myHostCulture; }
    }
  }
}
