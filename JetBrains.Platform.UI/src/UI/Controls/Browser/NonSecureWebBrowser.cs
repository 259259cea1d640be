using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CommonControls.Controls.Browser.Interop;
using JetBrains.Util.Special;
using IServiceProvider = JetBrains.UI.CommonControls.Controls.Browser.Interop.IServiceProvider;

namespace JetBrains.UI.Controls.Browser
{
  public class NonSecureWebBrowser : System.Windows.Forms.WebBrowser
  {
    // Hint: Based on the following unmanaged sample application:
    // code.google.com/p/webbrowser-ctl/source/browse/trunk/WebformBrowser/ocmm_activeX.cpp
    // The class also implements the .NET wrapper to do AddRef logic.

    // Anti botnet protection that is interwoven into the public API.
    private class WebBrowserNonSecureSite : WebBrowserSite, IServiceProvider, IInternetSecurityManager
    {
      // http://searchsecurity.techtarget.com/definition/botnet
      // http://stackoverflow.com/questions/7301624/suppressing-a-c-sharp-webbrowsers-navigation-alerts/7322559#7322559

      private const int INET_E_DEFAULT_ACTION = unchecked((int) 0x800C0011);
      private static Guid IID_IInternetSecurityManager = new Guid("79EAC9EE-BAF9-11CE-8C82-00AA004BA90B"); // IDI_IInternetSecurityManager

      public WebBrowserNonSecureSite([NotNull] System.Windows.Forms.WebBrowser host) : base(host) { }

      // --------------------------------
      // IServiceProvider interface.
      // --------------------------------

      public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
      {
        /* [IN] const _GUID*/ 
        
        ppvObject = IntPtr.Zero;
        var error = WinError.E_NOINTERFACE;
        if (guidService == IID_IInternetSecurityManager)
        {
          ppvObject = Marshal.GetComInterfaceForObject(this, typeof (IInternetSecurityManager));
          error = WinError.S_OK;
        }
        return unchecked((int) error);
      }

      // --------------------------------
      // IInternetSecurityManager interface.
      // http://msdn.microsoft.com/en-us/library/ms537182(v=vs.85).aspx
      // --------------------------------

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int SetSecuritySite(IntPtr pSite)
      {
        return INET_E_DEFAULT_ACTION; // Hint: Usually returns S_OK.
      }

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int GetSecuritySite(out IntPtr pSite)
      {
        pSite = IntPtr.Zero;
        return INET_E_DEFAULT_ACTION; // Hint: Other return values not expected by MSHTML.
      }

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int MapUrlToZone(/*[IN] LPCWSTR*/string pwszUrl,
        /*[OUT] DWORD*/out uint pdwZone, // http://msdn.microsoft.com/en-us/library/ms537178(v=VS.85).aspx
        /*[IN] DWORD*/  uint dwFlags)  // MUTZ_NOSAVEDFILECHECK
      {
        pdwZone = 0; // URLZONE_LOCAL_MACHINE - note: "[If this parameter is incorrect, subsequent behavior may result in a
        // return of INET_E_DEFAULT_ACTION or another undesired action. - http://msdn.microsoft.com/en-us/library/ms537178(v=VS.85).aspx
        return INET_E_DEFAULT_ACTION;
      }

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int GetSecurityId(/* [IN] LPCWSTR*/string pwszUrl,
        /* [OUT, SIZE_IS(*pcbSecurityId), UNIQUE] BYTE* */IntPtr pbSecurityId,   // http://pinvoke.net/default.aspx/Interop.IPropertyBag
        /*[IN, OUT] DWORD* */ref uint pcbSecurityId,
        /*[IN] DWORD_PTR*/ ref uint dwReserved) // QUIRKS mode only
      {
        // http://msdn.microsoft.com/en-us/library/ms537180(v=VS.85).aspx
        // http://msdn.microsoft.com/en-us/library/dd890016(VS.85).aspx
        return INET_E_DEFAULT_ACTION;
      }

      /// <summary>
      /// Return URLPOLICY_ALLOW for a file on this machine; other sites get INET_E_DEFAULT_ACTION.
      /// </summary>
      public int ProcessUrlAction(
        /*[IN] LPCWSTR*/string pwszUrl,
        /*[IN] DWORD*/ uint dwAction,
        /*[OUT, SIZE_IS(cbPolicy), UNIQUE] BYTE **/
        IntPtr pPolicy,
        /*[IN] DWORD*/ uint cbPolicy,
        /*[IN, UNIQUE] BYTE * */ IntPtr pContext, // data that the client uses for decision-making. For example, a security manager might request a subscription GUID from this buffer when evaluating URLACTION_ACTIVEX_RUN.
        /*[IN] DWORD*/ uint cbContext,
        /*[IN] DWORD*/ uint dwFlags, // PUAF_DEFAULT, PUAF_ISFILE, PUAF_NOUI, PUAF_RESYNCHRONIZE, PUAF_WARN_IF_DENIED
        /*[IN] DWORD*/ uint dwReserved) // http://msdn.microsoft.com/en-us/library/ms537857(VS.85).aspx
      {
        // http://msdn.microsoft.com/en-us/library/ms537178(VS.85).aspx
        /* URLPOLICY_ALLOW = 0x00
         * URLPOLICY_QUERY = 0x01
       * URLPOLICY_DISALLOW = 0x03*/

        Uri uri;
        if (cbPolicy < 4 || !Uri.TryCreate(pwszUrl, UriKind.Absolute, out uri) || !uri.IsFile || uri.IsUnc)
          return INET_E_DEFAULT_ACTION;
        Marshal.WriteInt32(pPolicy, /*URLPOLICY_ALLOW*/0); // Infers all questions for the local file with Yes - BHO / ActiveX
        return (int) WinError.S_OK;
      }

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int QueryCustomPolicy(/*[IN] LPCWSTR*/string pwszUrl,
        /*[IN] REFGUID*/ ref Guid guidKey,
        /*[OUT, SIZE_IS(,*pcbPolicy*) BYTE * */out IntPtr ppPolicy,
        /*[OUT] DWORD* */out uint pcbPolicy,
        /*[IN] BYTE* */ IntPtr pContext, // data that the client uses for decision-making. For example, a security manager might request a subscription GUID from this buffer when evaluating URLACTION_ACTIVEX_RUN.
        /*[IN] DWORD*/ uint cbContext,
        /*[IN] DWORD*/ uint dwReserved)
      {
        // http://msdn.microsoft.com/en-us/library/ms537177(v=vs.85).aspx
        ppPolicy = IntPtr.Zero;
        pcbPolicy = 0;
        return INET_E_DEFAULT_ACTION; // Hint: Other return values can cause MSHTML to crash.
      }

      // --------------------------------
      // IInternetSecurityMgrSite interface. Not even tried to get implemented in MSHTML.
      // --------------------------------

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int SetZoneMapping(
        /*[IN] DWORD*/uint dwZone,
        /*[IN] LPCWSTR*/string lpszPattern,
        /*[IN] DWORD*/uint dwFlags)
      {
        return INET_E_DEFAULT_ACTION;
      }

      /// <summary>
      /// Default implementation: Return INET_E_DEFAULT_ACTION.
      /// </summary>
      public int GetZoneMappings(
        /*[IN] DWORD*/uint dwZone,
        /*[OUT] IEnumString* * */out System.Runtime.InteropServices.ComTypes.IEnumString ppenumString,
        /*[IN] DWORD*/uint dwFlags)
      {
        ppenumString = null;
        return INET_E_DEFAULT_ACTION;
      }
    }

    protected override System.Windows.Forms.WebBrowserSiteBase CreateWebBrowserSiteBase()
    {
      return new WebBrowserNonSecureSite(this);
    }
  }
}
