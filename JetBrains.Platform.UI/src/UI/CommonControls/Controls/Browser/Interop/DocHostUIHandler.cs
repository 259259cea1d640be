/*
 * Managed view of the COM host UI handler interface and the DOCHOSTUIINFO structure it fills,
 * through which native browser code calls back into .NET over COM interop. Each method keeps the
 * native signature. PreserveSig returns the HRESULT as an int instead of turning failures into
 * exceptions. MarshalAs fixes the native type of each argument and return value.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.CommonControls.Controls.Browser.Interop
{
  /// <summary>
  /// Sequential layout with Pack = 4 keeps the declared field order and caps alignment at 4 bytes,
  /// so the layout matches the native structure. Reordering or adding fields would break that
  /// match.
  /// </summary>
  [ComConversionLoss, StructLayout(LayoutKind.Sequential, Pack = 4)]
  public struct DOCHOSTUIINFO
  {
    /// <summary>
    /// Holds the structure's size in bytes, following the Win32 convention for cbSize fields.
    /// </summary>
    public uint cbSize;
    public uint dwFlags;
    public uint dwDoubleClick;
    [ComConversionLoss] public IntPtr pchHostCss;
    [ComConversionLoss] public IntPtr pchHostNS;
  }

  /// <summary>
  /// The Guid is the interface ID that COM matches in QueryInterface. With InterfaceIsIUnknown, the
  /// methods map to vtable slots in declaration order after the three IUnknown slots. Reordering,
  /// adding or removing methods therefore misroutes native calls.
  /// </summary>
  [ComImport]
  [Guid("BD3F23C0-D43E-11CF-893B-00AA00BDCE1A")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComVisible(true)]
  // ReSharper disable InconsistentNaming
  // ReSharper disable UnusedMember.Global
  internal interface IDocHostUIHandler
  {
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int ShowContextMenu([In, MarshalAs(UnmanagedType.U4)] int dwID, [In] ref POINTAPI pt, 
      [In, MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved, [In, MarshalAs(UnmanagedType.IUnknown)] object pdispReserved);

    /// <summary>
    /// A ref parameter with In and Out copies the struct into managed code and back, so values the
    /// implementation writes reach the native caller.
    /// </summary>
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] int GetHostInfo([In, Out] ref DOCHOSTUIINFO info);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] int ShowUI([In, MarshalAs(UnmanagedType.I4)] int dwID, 
      [In, MarshalAs(UnmanagedType.IUnknown)] object activeObject, 
      [In, MarshalAs(UnmanagedType.IUnknown)] object commandTarget, 
      [In, MarshalAs(UnmanagedType.IUnknown)] object frame, [In, MarshalAs(UnmanagedType.IUnknown)] object doc);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int HideUI();
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] int UpdateUI();
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int EnableModeless([In, MarshalAs(UnmanagedType.Bool)] bool fEnable);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int OnDocWindowActivate([In, MarshalAs(UnmanagedType.Bool)] bool fActivate);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int OnFrameWindowActivate([In, MarshalAs(UnmanagedType.Bool)] bool fActivate);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int ResizeBorder([In] COMRECT rect, 
      [In, MarshalAs(UnmanagedType.IUnknown)] object pUIWindow, 
      [MarshalAs(UnmanagedType.Bool)] bool fFrameWindow);

    [PreserveSig]
      [return:MarshalAs(UnmanagedType.I4)] 
      int TranslateAccelerator([In] ref MSG msg, 
      [In] ref Guid group, 
      [In, MarshalAs(UnmanagedType.I4)] int nCmdID);

    /// <summary>
    /// The key path returned through out is marshalled as a native wide-character string.
    /// </summary>
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int GetOptionKeyPath([MarshalAs(UnmanagedType.LPWStr)] out string pbstrKey, 
      [In, MarshalAs(UnmanagedType.U4)] int dw);
    [PreserveSig]
      [return:MarshalAs(UnmanagedType.I4)] 
    int GetDropTarget([In, MarshalAs(UnmanagedType.IUnknown)] object pDropTarget, 
      [MarshalAs(UnmanagedType.Interface)] out object ppDropTarget);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int GetExternal([MarshalAs(UnmanagedType.Interface)] out object ppDispatch);
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int TranslateUrl([In, MarshalAs(UnmanagedType.U4)] int dwTranslate, 
      [In, MarshalAs(UnmanagedType.LPWStr)] string strURLIn, 
    [MarshalAs(UnmanagedType.LPWStr)] out string pstrURLOut);
    
    [PreserveSig]
    [return:MarshalAs(UnmanagedType.I4)] 
    int FilterDataObject([MarshalAs(UnmanagedType.IUnknown)] object pDO, 
      [MarshalAs(UnmanagedType.Interface)] out object ppDORet);
  }
  // ReSharper restore InconsistentNaming
  // ReSharper restore UnusedMember.Global
}
