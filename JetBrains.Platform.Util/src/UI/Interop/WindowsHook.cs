using System;
using System.ComponentModel;
using System.Reflection;
using System.Security.Permissions;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

namespace JetBrains.UI.Interop
{
  /// <summary>
  /// A managed implementation of the WindowsHook.
  /// </summary>
  public class WindowsHook : IDisposable
  {
    private static readonly Statistics Statistics = Statistics.Allocate("WindowsHook");
    /// <summary>
    /// The delegate is kept in a field so it is not garbage-collected while native code still calls
    /// it.
    /// </summary>
    readonly Win32Declarations.HookProc myFunc;

    public delegate bool HookEventHandler(object sender, HookEventArgs e);

    HookEventHandler myHookEventHandler;
    readonly HookType myHookType;

    /// <summary>
    /// Initializes a new instance of <see cref="WindowsHook"/> with the standard callback function.
    /// </summary>
    /// <param name="code">The type of hook the instance will install.</param>
    /// <param name="handler">The hook event handler.</param>
    public WindowsHook(HookType code, HookEventHandler handler)
      : this(code, handler, null)
    {
    }

    /// <summary>
    /// Creates an instance of <see cref="WindowsHook"/> with a callback function.
    /// callback cannot be null!
    /// </summary>
    /// <param name="code">The type of hook the instance will install.</param>
    /// <param name="callback">The callback function.</param>
    protected WindowsHook(HookType code, Win32Declarations.HookProc callback)
      : this(code, null, callback)
    {
    }

    private IntPtr myHookHandle = IntPtr.Zero;

    /// <summary>
    /// Creates an instance of <see cref="WindowsHook"/> and installs the hook along with accompanying
    /// callback function.
    /// Either hook OR callback cannot be null!
    /// </summary>
    /// <param name="code">The type of hook the instance will install.</param>
    /// <param name="handler">The hook event handler.</param>
    /// <param name="callback">The callback function.</param>
    /// <exception cref="Win32Exception">If any call to the win32 function SetWindowsHookEx fails.</exception>
    protected unsafe WindowsHook(HookType code, HookEventHandler handler, Win32Declarations.HookProc callback)
    {
      // At least one of handler or callback is required; with a handler only, CoreHookProc becomes
      // the callback.
      if (handler == null && callback == null)
        throw new ArgumentNullException("Both handler and callback cannot be null simultaneousely.", new NullReferenceException());

      myHookType = code;
      myHookEventHandler = handler;
      myFunc = callback ?? CoreHookProc;

      void* hModule;
      int nThreadId;
      // Low-level keyboard and mouse hooks are global. They get this assembly's module handle and
      // thread id 0; other hooks attach to the current thread only.
      if (IsGlobalHook(myHookType))
      {
        hModule = Kernel32Dll.LoadLibraryW(Assembly.GetExecutingAssembly().Location);
        nThreadId = 0;
      }
      else
      {
        hModule = null;
        nThreadId = (int) Kernel32Dll.GetCurrentThreadId();
      }

      myHookHandle = Win32Declarations.SetWindowsHookEx(myHookType, myFunc, new IntPtr(hModule), nThreadId);
      // A zero handle means SetWindowsHookEx failed, and the exception captures the last Win32
      // error.
      if (myHookHandle == IntPtr.Zero)
        throw new Win32Exception();
    }

    public static bool IsGlobalHook(HookType type)
    {
      return type == HookType.LowLevelKeyboardHook || type == HookType.LowLevelMouseHook;
    }

    /// <summary>
    /// Removes the hook procedure from the underlying hook chain.
    /// Either <see cref="Release"/> or <see cref="IDisposable.Dispose"/> MUST be called
    /// to properly remove the hook procedure from the hook chain otherwise freeing memory
    /// issues may arise.
    /// </summary>
    public void Release()
    {
      // Unhooking is idempotent: the handle is zeroed, so repeated calls do nothing more.
      if (myHookHandle != IntPtr.Zero)
        Win32Declarations.UnhookWindowsHookEx(myHookHandle);
      myHookHandle = IntPtr.Zero;
      myHookEventHandler = null;
      // Once released, the finalizer no longer needs to run.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The first-entry point for the hooks, which will be called right before the underlying
    /// hook procedure indeed: raises a hook event.
    /// </summary>
    /// <param name="code">A hook code.</param>
    /// <param name="wParam">A hook-specific information.</param>
    /// <param name="lParam">A hook-specific information.</param>
    /// <returns>0 if no further processing is needed, otherwise - C++ remoting is needed.</returns>
    [SecurityPermission(SecurityAction.Assert, Flags = SecurityPermissionFlag.UnmanagedCode)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Portability", "CA1901.SignatureShouldMatch", Justification = "Warning is unsubstantiated. It often arises when it is saved as myHookHandle.")]
    protected int CoreHookProc(int code, IntPtr wParam, IntPtr lParam)
    {
      // A negative code must be passed straight to the next hook, and that hook's result returned.
      if (code < 0)
        // According to MSDN Documentation Libray Refresh 2/2001, the hook procedure must pass the code to the CallNextHookEx function withour further processing and should return the value returned by CallNextHookEx.
        return Win32Declarations.CallNextHookEx(myHookHandle, code, wParam, lParam);

      // A handler that returns false stops the chain and makes this hook return 0.
      if (myHookEventHandler != null && !myHookEventHandler(this, new HookEventArgs(code, wParam, lParam)))
        return 0;

      // After Release the handle is zero, so a late call returns 0 without calling the next hook.
      return myHookHandle == IntPtr.Zero ? 0 : Win32Declarations.CallNextHookEx(myHookHandle, code, wParam, lParam);
    }

    ~WindowsHook()
    {
      // The finalizer still unhooks, then logs an error because disposal was skipped.
      Dispose();
      Logger.LogError("FATAL ERROR: The Windows Hook has not been disposed of. Type = {0}", myHookType);
    }

    /// <summary>
    /// Removes the hook procedure from the underlying hook chain.
    /// Either <see cref="Release"/> or <see cref="Dispose"/> MUST be called to properly remove the
    /// hook procedure from the hook chain otherwise freeing memory issues may arise.
    /// 
    /// Dispose can be safely called at any time no matter <see cref="Release"/> has already been
    /// called or not.
    /// </summary>
    public void Dispose()
    {
      Release();
    }
  }
}
