/*
 * Declares the unmanaged CLR runtime host interface and a coclass that creates it through COM
 * interop. The interface's methods must keep their declaration order, since each position maps to
 * a vtable slot after IUnknown, and adding or reordering one shifts every later call onto the
 * wrong native function. The coclass has no managed bodies: the runtime binds each extern method
 * to the matching slot of the COM object, so the two method lists must match in name and
 * signature.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Interfaces
{
  /// <summary>
  /// The CLR hosting interface of mscoree. The methods stand in vtable order up to Stop, so each call hits its native slot.
  /// </summary>
  [ComImport]
  [Guid("CB2F6722-AB3A-11D2-9C40-00C04FA30A3E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ICorRuntimeHost
  {
    /// <summary>
    /// Without PreserveSig, a failing HRESULT from any of these methods is thrown as an exception,
    /// and results come back only through the out and ref parameters.
    /// </summary>
    void CreateLogicalThreadState();
    void DeleteLogicalThreadState();
    void SwitchInLogicalThreadState(ref uint pFiberCookie);
    void SwitchOutLogicalThreadState(out uint pFiberCookie);
    void LocksHeldByLogicalThread(out uint pCount);
    void MapFile(IntPtr hFile, out IntPtr hMapAddress);
    /// <summary>
    /// The configuration comes back as an untyped COM object.
    /// </summary>
    void GetConfiguration([MarshalAs(UnmanagedType.IUnknown)] out object pConfiguration);
    void Start();
    void Stop();
  }

  /// <summary>
  /// The runtime host coclass; its methods are bound to the COM object by the runtime, as type library import does.
  /// </summary>
  [ComImport]
  [Guid("CB2F6723-AB3A-11D2-9C40-00C04FA30A3E")]
  [ClassInterface(ClassInterfaceType.None)]
  public class CorRuntimeHost : ICorRuntimeHost
  {
    /// <summary>
    /// Each of these forwards to the interface slot of the same name on the created COM object.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void CreateLogicalThreadState();
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void DeleteLogicalThreadState();
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void SwitchInLogicalThreadState(ref uint pFiberCookie);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void SwitchOutLogicalThreadState(out uint pFiberCookie);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void LocksHeldByLogicalThread(out uint pCount);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void MapFile(IntPtr hFile, out IntPtr hMapAddress);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void GetConfiguration([MarshalAs(UnmanagedType.IUnknown)] out object pConfiguration);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void Start();
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void Stop();
  }
}
