/*
 * Declares the COM interfaces and Win32 values that managed code uses to talk to a hosted web
 * browser. They cover a service provider, the URL security manager that maps URLs to zones and
 * decides URL actions, and a document host UI handler that the browser calls back for menus, keys,
 * drag and drop and URL handling. Every method is marked PreserveSig, so the raw HRESULT travels
 * as an int instead of becoming an exception, and each side must produce or check that code
 * itself. Policy results are read as UrlPolicy values, and key messages arrive in the MSG layout
 * declared at the end.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.CommonControls.Controls.Browser.Interop
{
  public static class InterfacesID
  {
    /// <summary>
    /// Kept as a const string so the Guid attribute on IInternetSecurityManager can use it, because
    /// attribute arguments must be compile-time constants.
    /// </summary>
    public const string InternetSecurityManager = "79EAC9EE-BAF9-11CE-8C82-00AA004BA90B";
  }

  /// <summary>
  /// Inside this namespace the name resolves to this COM interface rather than
  /// System.IServiceProvider, because types of the enclosing namespace take precedence over the
  /// using directive. QueryService returns the object as a raw IntPtr, so no runtime wrapper is
  /// created, and under COM rules the receiver holds a counted reference that it must release or
  /// wrap.
  /// </summary>
  [ComImport, 
    Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
    ComVisible(true)]
  public interface IServiceProvider
  {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int QueryService([In] ref Guid guidService, [In] ref Guid riid, out IntPtr ppvObject);
  }

  /// <summary>
  /// Buffers pass as IntPtr with separate byte counts, so each count must match the memory actually
  /// supplied. The declaration order sets the vtable slots of the native object, so adding,
  /// removing or reordering methods would call the wrong native method.
  /// </summary>
  [ComImport]
  [ComVisible(true)]
  [Guid(InterfacesID.InternetSecurityManager)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInternetSecurityManager
  {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int SetSecuritySite([In] IntPtr pSite);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetSecuritySite(out IntPtr pSite);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int MapUrlToZone([
       In, 
       MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, 
       out uint pdwZone,
       [In] uint dwFlags);

    /// <summary>
    /// pcbSecurityId carries the buffer capacity in and the number of bytes written out, so it must
    /// be set to the size of pbSecurityId before the call.
    /// </summary>
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetSecurityId([
       In, 
       MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, 
       [Out] IntPtr pbSecurityId, 
       [In, Out] ref uint pcbSecurityId, 
       [In] ref uint dwReserved);

    /// <summary>
    /// pPolicy points to a buffer of cbPolicy bytes that receives the policy. With a 4-byte buffer,
    /// the result can be read as a UrlPolicy.
    /// </summary>
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int ProcessUrlAction([
       In, 
       MarshalAs(UnmanagedType.LPWStr)] string pwszUrl,
       uint dwAction,
       IntPtr pPolicy, 
       uint cbPolicy, 
       IntPtr pContext,
       uint cbContext, 
       uint dwFlags, 
       uint dwReserved);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int QueryCustomPolicy([
       In, 
       MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, 
       ref Guid guidKey,
       out IntPtr ppPolicy, 
       out uint pcbPolicy, 
       IntPtr pContext, 
       uint cbContext,
       uint dwReserved);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int SetZoneMapping(
       // URLZONE enum: HKLM or HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones
       uint dwZone, 
       [In, MarshalAs(UnmanagedType.LPWStr)] string lpszPattern, 
       // URLZONE_PATTERN enum
       uint dwFlags);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetZoneMappings([In] uint dwZone, 
       out System.Runtime.InteropServices.ComTypes.IEnumString ppenumString,
       [In] uint dwFlags);
  }

  /// <summary>
  /// The browser calls these methods on the host. The declared sequence fixes the vtable slots, so
  /// the methods must stay in this order.
  /// </summary>
  [ComImport, 
    Guid("3050F6D0-98B5-11CF-BB82-00AA00BDCE0B"), 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
    ComVisible(true)]
  internal interface IDocHostUIHandler2 : IDocHostUIHandler
  {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int ShowContextMenu(
      [In, MarshalAs(UnmanagedType.U4)] int dwID,
      [In] ref POINTAPI pt,
      [In, MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved,
      [In, MarshalAs(UnmanagedType.IUnknown)] object pdispReserved
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetHostInfo([In, Out] ref DOCHOSTUIINFO info);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int ShowUI(
      [In, MarshalAs(UnmanagedType.I4)] int dwID,
      [In, MarshalAs(UnmanagedType.IUnknown)] object activeObject,
      [In, MarshalAs(UnmanagedType.IUnknown)] object commandTarget,
      [In, MarshalAs(UnmanagedType.IUnknown)] object frame,
      [In, MarshalAs(UnmanagedType.IUnknown)] object doc
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int HideUI();

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int UpdateUI();

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int EnableModeless([In, MarshalAs(UnmanagedType.Bool)] bool fEnable);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int OnDocWindowActivate([In, MarshalAs(UnmanagedType.Bool)] bool fActivate);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int OnFrameWindowActivate([In, MarshalAs(UnmanagedType.Bool)] bool fActivate);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int ResizeBorder(
         [In] COMRECT rect,
         [In, MarshalAs(UnmanagedType.IUnknown)] object pUIWindow,
         [MarshalAs(UnmanagedType.Bool)] bool fFrameWindow
    );

    /// <summary>
    /// msg arrives in the MSG layout declared below. The returned HRESULT tells the browser whether
    /// the host handled the keystroke.
    /// </summary>
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int TranslateAccelerator(
         [In] ref MSG msg,
         [In] ref Guid group,
         [In, MarshalAs(UnmanagedType.I4)] int nCmdID
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetOptionKeyPath(
    [MarshalAs(UnmanagedType.LPWStr)] out string pbstrKey,
      [In, MarshalAs(UnmanagedType.U4)] int dw
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetDropTarget(
      [In, MarshalAs(UnmanagedType.IUnknown)] object pDropTarget,
      [MarshalAs(UnmanagedType.Interface)] out object ppDropTarget
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetExternal(
      [MarshalAs(UnmanagedType.Interface)] out object ppDispatch
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int TranslateUrl(
      [In, MarshalAs(UnmanagedType.U4)] int dwTranslate,
      [In, MarshalAs(UnmanagedType.LPWStr)] string strURLIn,
      [MarshalAs(UnmanagedType.LPWStr)] out string pstrURLOut
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int FilterDataObject(
      [MarshalAs(UnmanagedType.IUnknown)] object pDO,
      [MarshalAs(UnmanagedType.Interface)] out object ppDORet
    );

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetOverrideKeyPath(
      [MarshalAs(UnmanagedType.LPWStr)] out string pchKey,
      [In, MarshalAs(UnmanagedType.U4)] uint dw
    );
  }

  /// <summary>
  /// Values overlap between groups. For example, 0x10000 is at once ACTIVEX_CHECK_LIST,
  /// CREDENTIALS_MUST_PROMPT_USER, AUTHENTICATE_CHALLENGE_RESPONSE, JAVA_HIGH and
  /// CHANNEL_SOFTDIST_PROHIBIT. A number's meaning therefore depends on which URL action produced
  /// it, and ToString may report any one of the matching names.
  /// </summary>
  public enum UrlPolicy : uint
  {
    #region Zone policies
    // From urlmon.h
    ALLOW                                = 0x000,
    QUERY                                = 0x001,
    DISALLOW                             = 0x003,
    #endregion
    #region ActiveX flags
    // From urlmon.h
    ACTIVEX_CHECK_LIST                   = 0x10000,
    #endregion
    #region Credentials
    // From urlmon.h
    CREDENTIALS_SILENT_LOGON_OK          = 0x000,
    CREDENTIALS_MUST_PROMPT_USER         = 0x10000,
    CREDENTIALS_CONDITIONAL_PROMPT       = 0x20000,
    CREDENTIALS_ANONYMOUS_ONLY           = 0x30000,
    #endregion
    #region User validation
    // From urlmon.h
    AUTHENTICATE_CLEARTEXT_OK            = 0x000,
    AUTHENTICATE_CHALLENGE_RESPONSE      = 0x10000,
    AUTHENTICATE_MUTUAL_ONLY             = 0x30000,
    #endregion
    #region Java permissions
    // From urlmon.h
    JAVA_PROHIBIT                        = 0x000,
    JAVA_HIGH                            = 0x10000,
    JAVA_MEDIUM                          = 0x20000,
    JAVA_LOW                             = 0x30000,
    JAVA_CUSTOM                          = 0x800000,
    #endregion
    #region Channel software distribution
    // From urlmon.h
    //  NOTE: These policies represent the user's ability to subscribe to
    //  channels on a certain site.  These are not for general software
    //  distribution.
    CHANNEL_SOFTDIST_PROHIBIT            = 0x10000,
    CHANNEL_SOFTDIST_PRECACHE            = 0x20000,
    CHANNEL_SOFTDIST_AUTOINSTALL         = 0x30000,
    #endregion

    #region URL zone flags
    /// <summary>
    /// These flags sit in bits above the low policy values and can be ORed with them even though
    /// the enum has no Flags attribute. For example, DISALLOW | NOTIFY_ON_DISALLOW gives 0x3 | 0x20
    /// = 0x23.
    /// </summary>
    NOTIFY_ON_ALLOW                      = 0x10,
    NOTIFY_ON_DISALLOW                   = 0x20,
    LOG_ON_ALLOW                         = 0x40,
    LOG_ON_DISALLOW                      = 0x80,
    DONTCHECKDLGBOX                      = 0x100,
    #endregion 
  }

  /// <summary>
  /// Field order mirrors the Win32 message structure, with its point split into pt_x and pt_y. C#
  /// structs default to sequential layout, so reordering fields would shift the data that
  /// TranslateAccelerator reads.
  /// </summary>
  [Serializable]
  public struct MSG
  {
    public IntPtr hwnd;
    public int message;
    public IntPtr wParam;
    public IntPtr lParam;
    public int time;
    public int pt_x;
    public int pt_y;
  } 
}
