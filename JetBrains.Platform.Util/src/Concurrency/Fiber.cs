using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations.Interfaces;
using JetBrains.Util;

// ReSharper disable BitwiseOperatorOnEnumWithoutFlags
#pragma warning disable 169

namespace JetBrains.Concurrency
{
  /// <summary>
  /// Represents a fiber, allowing manual yield-to-fiber thread swap. 
  /// CAUTION: uses true COM interop, must be called on STA thread only and must be executed under a lifetime scope.
  /// </summary>
  /// <remarks>
  /// The method <see cref="CreateSecondaryFiber"/> must be called by a primary fiber ONLY.
  /// </remarks>
  public class Fiber : IFiber
  {
    # region Native invocations
    /// <summary>
    /// The unsafe delegate matches the native fiber start routine, which takes one data pointer.
    /// </summary>
    private unsafe delegate void FiberProc(void* pData);

    #endregion

    private bool _isCompleted;
    private readonly bool _isPrimary;

    /// <summary>
    /// Disposal actions run in reverse order when Terminate is called; the lifetime must be
    /// terminated, either by Dispose or by the fiber itself.
    /// </summary>
    public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = ((ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "Fiber").EnsureEverTerminated_FreeThreaded("Fiber"));
    private unsafe void* _pFiber;
    private readonly ICorRuntimeHost _clrhost = new CorRuntimeHost();

    private unsafe Fiber([NotNull] void* pFiber, bool isPrimary)
    {
      // ReSharper disable ExceptionNotDocumented
      if (pFiber == null)
      {
        throw new ArgumentNullException("pFiber");
      }

      _pFiber = pFiber;
      _isPrimary = isPrimary;

      // A wrapped primary fiber only clears its pointer on dispose; it never deletes the native
      // fiber.
      Disposables.AddAction(() => _pFiber = null);
      
      // ReSharper restore ExceptionNotDocumented
    }

    private unsafe Fiber([NotNull] Action action)
    {
      // ReSharper disable ExceptionNotDocumented
      if (action == null)
      {
        throw new ArgumentNullException("action");
      }

      _isPrimary = false;

      // Exceptions are logged and not rethrown, because an exception must not cross the native
      // fiber boundary. _isCompleted is set in every case.
      FiberProc fiberProc = _ =>
        {
          try
          {
            // Each fiber gets its own CLR logical thread state for the duration of the action.
            using (Disposable.CreateBracket(() => _clrhost.CreateLogicalThreadState(), () => _clrhost.DeleteLogicalThreadState()))
            {
              action();
            }
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
          }
          finally
          {
            _isCompleted = true;
          }
        };
      // The delegate is kept referenced by the lifetime so the native function pointer stays valid
      // while the fiber exists.
      Disposables.AddRef(fiberProc);

      void* pFuncFiber = (void*)Marshal.GetFunctionPointerForDelegate(fiberProc);
            
      void* pFiber = null;

      // CreateFiber runs during construction, and DeleteFiber runs on terminate. Terminate clears
      // _pFiber (line 229) before DeleteFiber runs.
      Disposables.AddBracket(() => pFiber = Kernel32Dll.CreateFiber(IntPtr.Zero, pFuncFiber, null), () => Kernel32Dll.DeleteFiber(pFiber));

      Disposables.AddBracket(() => _pFiber = pFiber, () => _pFiber = null);
      
      // ReSharper restore ExceptionNotDocumented
    }

    private unsafe Fiber()
    {
      _isPrimary = true;

      // ConvertThreadToFiber fails when the thread is already a fiber, and that failure is
      // reported as Win32Exception.
      void* pFiber = Kernel32Dll.ConvertThreadToFiber(null);
      if (pFiber == null)
      {
        // ReSharper disable ExceptionNotDocumented
        throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not get the primary fiber for this thread.");
        // ReSharper restore ExceptionNotDocumented
      }

      Disposables.AddBracket(() => _pFiber = pFiber, () => _pFiber = null);
    }

    #region Creation

    [NotNull]
    public static IFiber CreateSecondaryFiber([NotNull] Action action)
    {
      // ReSharper disable ExceptionNotDocumented
      if (action == null)
      {
        throw new ArgumentNullException("action");
      }
      // ReSharper restore ExceptionNotDocumented
      return new Fiber(action);
    }

    [NotNull]
    public static IFiber GetPrimaryFiber()
    {
      return new Fiber();
    }

    #endregion

    public void Dispose()
    {
      Disposables.Terminate();
    }

    public unsafe void YieldTo()
    {
      // The pointer is cached once, so a concurrent dispose cannot null it between the check and
      // the switch.
      void* pFiberCached = _pFiber;
      // ReSharper disable ExceptionNotDocumented
      if (pFiberCached == null)
      {
        throw new ObjectDisposedException(GetType().AssemblyQualifiedName);
      }

      if (IsCompleted)
      {
        throw new InvalidOperationException(string.Format("Cannot yield to the fiber because it has already completed execution."));
      }
      // ReSharper restore ExceptionNotDocumented

      // halt and save context from this thread
      _clrhost.Stop();

      // Logical thread state is switched out before SwitchToFiber and restored after control
      // returns to this fiber; that order keeps CLR per-thread state consistent.
      uint contextCookie;
      _clrhost.SwitchOutLogicalThreadState(out contextCookie);

      Kernel32Dll.SwitchToFiber(pFiberCached);

      // restore context to this thread
      _clrhost.SwitchInLogicalThreadState(ref contextCookie);
    }

    public bool IsCompleted
    {
      get
      {
        // primary is always not completed unless disposed
        return !_isPrimary && _isCompleted;
      }
    }

    public bool IsPrimary
    {
      get { return _isPrimary; }
    }
  }
}
