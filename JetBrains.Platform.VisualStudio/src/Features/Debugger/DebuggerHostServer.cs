/*
 * Exposes a debugger control object to other processes through the COM Running Object Table and
 * carries out its requests inside Visual Studio. On construction, InitRot registers a
 * DebuggerHostApi built around this instance under an item moniker, and revokes it when the
 * lifetime ends. GetRemoteIdentity builds the moniker name from the current process id and the
 * product name. A client in another process calls GetInstance with the same process id and product
 * name to fetch that object from the table. AttachToProcess queues a debugger launch onto the
 * dispatcher, while DetachAll detaches at once through the automation model.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace JetBrains.VsIntegration.Features.Debugger
{
  [ShellComponent]
  public class DebuggerHostServer
  {
    /// <summary>
    /// Tracing is on only in assert mode; when this is false, Trace writes nothing.
    /// </summary>
    public static readonly bool OptionTrace = JetBrains.Application.Defines.IsModeAssert;

    private readonly EnvDTE.DTE myDte;
    private readonly IThreading myInvocator;
    /// <summary>
    /// Resolved only on first use inside the deferred attach, so constructing the component does
    /// not create the debugger service.
    /// </summary>
    private readonly JetBrains.Util.Lazy.Lazy<IVsDebugger2> myVsDebugger2;
    private readonly IVsUIShell myVsUiShell;

    public DebuggerHostServer(Lifetime lifetime, JetBrains.Util.Lazy.Lazy<IVsDebugger2> vsDebugger2,
      IVsUIShell vsUiShell, EnvDTE.DTE getService, IApplicationDescriptor product, 
      IThreading invocator)
    {
      myVsDebugger2 = vsDebugger2;
      myVsUiShell = vsUiShell;
      myDte = getService;
      myInvocator = invocator;
      // Registration happens here, so the object is reachable from other processes as soon as the
      // component exists and until the lifetime ends.
      InitRot(lifetime, product);
    }

    [NotNull]
    public static IDebuggerHostApi GetInstance([NotNull] uint process, [NotNull] string sProductName)
    {
      if (sProductName == null) throw new ArgumentNullException("sProductName");
      // The cast throws InvalidCastException if the registered object does not implement
      // IDebuggerHostApi; GetInstanceDynamic returns it untyped.
      return (IDebuggerHostApi) GetInstanceDynamic(process, sProductName);
    }

    [NotNull]
    public static object GetInstanceDynamic([NotNull] uint process, [NotNull] string sProductName) {
      if (sProductName == null)
        throw new ArgumentNullException("sProductName");
      Trace(string.Format("GetInstance in process {0} for process {1}.", 
        Process.GetCurrentProcess().Id, process));
      object ret;
      // Any code other than S_OK, including a missing entry, becomes the InvalidOperationException
      // below.
      HResults code = (HResults) Ole32Dll.NonPreserveSig.GetRunningObjectTable(0)
        .GetObject(Ole32Dll.NonPreserveSig.CreateItemMoniker(null, GetRemoteIdentity(process, sProductName)), out ret);
      HResultHelpers.Assert(code, "Could not look up the ROT.");
      if (code != HResults.S_OK) 
        throw new InvalidOperationException(
          string.Format("Debugger Host API object not available for process {0}.", process));
      Trace("GetInstance WIN.");
      return ret;
    }

    // ReSharper disable ConstantNullCoalescingCondition
    public static string GetRemoteIdentity([NotNull] uint process, [NotNull] string sProductName)
    {
      if (sProductName == null) throw new ArgumentNullException("sProductName");
      // The client and the server must build the same string: the company name (empty if null),
      // the product name, this class name, then the process id as eight uppercase hex digits, e.g.
      // pid 4660 ends the name with 00001234.
      return string.Format("{0}{1}{2}{3:X8}", CompanyInfo.Name ?? "", sProductName, typeof(DebuggerHostServer).Name, process);
    }

    public unsafe void AttachToProcess(uint pid)
    {
      Trace(string.Format("Received AttachToProcess control, target pid {0}, initiating deferred attach.", pid));

      // The work is only queued and this method returns at once; failures surface on the
      // dispatcher thread, not to the caller.
      myInvocator.Dispatcher.BeginInvoke("AttachToProcess", () =>
      {
        Trace(string.Format("Received deferred AttachToProcess control, target pid {0}.", pid));
        try
        {
          var targetInfo = new VsDebugTargetInfo2();
          // cbSize must equal the marshaled size, and it also sizes the unmanaged buffer below.
          targetInfo.cbSize = (uint) Marshal.SizeOf(targetInfo);
          targetInfo.dlo = 0; // VsDebugLaunchOperation.dlo_CreateProcess;
          targetInfo.bstrArg = "";
          targetInfo.bstrCurDir = "";
          targetInfo.bstrRemoteMachine = null;
          targetInfo.bstrExe = string.Format("\0{0:X}", pid); // It's kind of magic.
          targetInfo.dwProcessId = pid;
          targetInfo.guidLaunchDebugEngine = VSConstants.CLSID_ComPlusOnlyDebugEngine;
          targetInfo.dwDebugEngineCount = 1u;
          Guid debugEngineCLSID = VSConstants.CLSID_ComPlusOnlyDebugEngine;
          // ReSharper disable once PossibleNullReferenceException
          targetInfo.pDebugEngines = (IntPtr) (&debugEngineCLSID); // It's kind of magic.
          targetInfo.LaunchFlags = 0x41u; // It's kind of magic.

          unsafe
          {
            // Holds the unmanaged copy of the struct in a pinned buffer of exactly cbSize bytes,
            // so its address stays stable during the launch call.
            fixed (byte* targetInfoPtr = new byte[targetInfo.cbSize])
            {
              try
              {
                Marshal.StructureToPtr(targetInfo, new IntPtr(targetInfoPtr), false);
                myVsDebugger2.Value.LaunchDebugTargets2(1u, new IntPtr(targetInfoPtr));
              }
              catch (COMException e)
              {
                // ReSharper disable once NotResolvedInText
                string description;
                // The shell's error text is used when it has one; otherwise the COMException is
                // rethrown. Either way, the outer catch wraps it again.
                if (HResultHelpers.SUCCEEDED(myVsUiShell.GetErrorInfo(out description)))
                  throw new LoggerException(string.Format("Failed to start debugging. {0} {1}", description, e.Message), e);
                throw;
              }
              finally
              {
                // Frees what StructureToPtr allocated for the string fields, whether the launch
                // succeeded or threw.
                Marshal.DestroyStructure(new IntPtr(targetInfoPtr), typeof(VsDebugTargetInfo2));
              }
            }
          }
        }
        catch (Exception e)
        {
          Trace(string.Format("Attach control FAIL. {0}", ExceptionRenderer.RenderException(e).Message));
          Logger.LogException(e);
          // This rethrow happens on the dispatcher, after AttachToProcess has already returned.
          throw new LoggerException(string.Format("Could not attach to process {0}. {1}", pid, e.Message), e);
        }
      });
    }

    public void DetachAll()
    {
      Trace("Received DetachAll control.");
      try
      {
        // Runs synchronously on the caller's thread, unlike AttachToProcess.
        myDte.Debugger.DetachAll();
      }
      catch (Exception e)
      {
        Trace(string.Format("DetachAll control FAIL. {0}", ExceptionRenderer.RenderException(e).Message));
        Logger.LogException(e);
        throw new LoggerException(string.Format("Could not detach from all processes. {0}", e.Message), e);
      }
    }

    private static void Trace(string message) {
      if (OptionTrace)
        Logger.LogMessage("[DebuggerHost.Server]({0}) {1}", 
          Process.GetCurrentProcess().Id, message);
    }

    private void InitRot(Lifetime lifetime, IApplicationDescriptor product) {
      // Traces when registration begins and, at lifetime end, when revocation happens.
      lifetime.AddBracket(() => Trace("Register."), () => Trace("Revoke."));
      DebuggerHostApi api = new DebuggerHostApi(this);
      IRunningObjectTable rot = Ole32Dll.NonPreserveSig.GetRunningObjectTable(0);
      IMoniker moniker = Ole32Dll.NonPreserveSig.CreateItemMoniker(null, 
        GetRemoteIdentity((uint)Process.GetCurrentProcess().Id, product.ProductName));
      // Ties the API object, the table and the moniker to the lifetime, so they live until the
      // brackets below are undone.
      lifetime.AddRef(api); // keep alive
      lifetime.AddRef(rot); // keep alive
      lifetime.AddRef(moniker); // keep alive
      IntPtr pApi = IntPtr.Zero;
      // Holds an extra COM reference on the object's wrapper for the whole lifetime and releases
      // it at termination.
      lifetime.AddBracket(()=> pApi = Marshal.GetIUnknownForObject(api), 
        () => Marshal.Release(pApi));
      int token = 0;
      // Flag 1 is ROTFLAGS_REGISTRATIONKEEPSALIVE, so the table holds a strong reference; the
      // returned token is captured for Revoke.
      lifetime.AddBracket(()=> token = rot.Register(1, api, moniker), 
        ()=> rot.Revoke(token));
    }
  }
}
