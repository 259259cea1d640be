/*
 * Declares COM types for Visual Studio add-in extensibility. They cover the connect and disconnect
 * mode enums and IDTExtensibility2, whose five callbacks an add-in receives from load to shutdown.
 */
namespace JetBrains.VsIntegration.Interop.Declarations
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Passed to OnConnection to report how the add-in was loaded. Values are implicit from zero, so
  /// their order must match the type library.
  /// </summary>
  [Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")]
  public enum ext_ConnectMode
  {
    AfterStartup,
    Startup,
    External,
    CommandLine,
    Solution,
    UISetup
  }

  [Guid("289E9AF2-4973-11D1-AE81-00A0C90F26F4")]
  public enum DisconnectMode
  {
    HostShutdown,
    UserClosed,
    UISetupComplete,
    SolutionClosed
  }

  /// <summary>
  /// Each method is called through IDispatch by its DispId. Each one takes a SAFEARRAY of VARIANTs
  /// by reference for custom data.
  /// </summary>
  [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
  [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
  [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual)]
  public interface IDTExtensibility2
  {
    /// <summary>
    /// Application and AddInInst arrive as IDispatch objects, and ConnectMode gives the reason for
    /// the load.
    /// </summary>
    [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
    void OnConnection([In, MarshalAs(UnmanagedType.IDispatch)] object Application, [In] ext_ConnectMode ConnectMode, [In, MarshalAs(UnmanagedType.IDispatch)] object AddInInst, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] ref Array custom);
    [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
    void OnDisconnection([In] DisconnectMode RemoveMode, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] ref Array custom);
    [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
    void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] ref Array custom);
    [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
    void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] ref Array custom);
    [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
    void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] ref Array custom);
  }

}
