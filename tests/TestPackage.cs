using System;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

/// <summary>
/// Shared by the test projects whose packages the stand-in IDE loads beside the add-in (/Package): a package that does
/// its work when sited (and closed) and has nothing else to offer.
/// </summary>
public abstract class TestPackage : IVsPackage
{
  private const int E_NOTIMPL = -2147467263;

  public abstract int SetSite(IServiceProvider psp);

  public int QueryClose(out int pfCanClose)
  {
    pfCanClose = 1;
    return 0;
  }

  public virtual int Close()
  {
    return 0;
  }

  public int GetAutomationObject(string pszPropName, out object ppDisp)
  {
    ppDisp = null;
    return E_NOTIMPL;
  }

  public int CreateTool(ref Guid rguidPersistenceSlot)
  {
    return E_NOTIMPL;
  }

  public int ResetDefaults(uint grfFlags)
  {
    return E_NOTIMPL;
  }

  public int GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
  {
    return E_NOTIMPL;
  }
}
