/*
 * Lets a process ask a debugger process to attach to, or detach from, other processes.
 * DebuggerHostApi is a COM-visible object that forwards AttachToProcess and DetachAll to a
 * DebuggerHostServer. DebuggerHostClient first checks that the processes are still running. When
 * the debugger is the current process, it calls the DebuggerHostServer component directly.
 * Otherwise it fetches the remote instance by debugger process id and product name and invokes the
 * method by name through reflection. Each step is traced when tracing is on, and failures are
 * traced and then rethrown unchanged.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.VsIntegration.Features.Debugger
{
  [Guid("8FE5CC0C-8C34-40E2-90A6-00940417A962")]
  [ComVisible(true)]
  public class DebuggerHostApi : IDebuggerHostApi
  {
    private readonly DebuggerHostServer _server;
    public DebuggerHostApi([NotNull] DebuggerHostServer server)
    {
      if (server == null) throw new ArgumentNullException("server");
      _server = server;
    }


    /// <summary>
    /// Delegates to DebuggerHostServer.GetInstance for the instance tied to the given process id
    /// and product name.
    /// </summary>
    [NotNull]
    public static IDebuggerHostApi GetInstance(uint process, [NotNull] string sProductName)
    {
      return DebuggerHostServer.GetInstance(process, sProductName);
    }

    public void AttachToProcess(uint pid)
    {
      _server.AttachToProcess(pid);
    }

    public void DetachAll()
    {
      _server.DetachAll();
    }
  }

  /// <summary>
  /// Used in the debugger process to remote the debuggee process. Calls <see cref="DebuggerHostServer"/> via ROT.
  /// </summary>
  public class DebuggerHostClient
  {
    public static void AttachDebugger([NotNull] Process debugger, [NotNull] Process debuggee, [NotNull] string sProductName)
    {
      if (debugger == null) throw new ArgumentNullException("debugger");
      if (debuggee == null) throw new ArgumentNullException("debuggee");
      if (sProductName == null) throw new ArgumentNullException("sProductName");

      if (debugger.HasExited) throw new InvalidOperationException(string.Format("The Debugger process does not exist."));
      if (debuggee.HasExited) throw new InvalidOperationException(string.Format("The debuggee process does not exist."));

      Trace(string.Format("AttachDebugger: Calling debugger {0} to attach to debuggee {1}.", debugger.Id, debuggee.Id));
      
      try
      {
        uint pid = (uint) debuggee.Id;
        // Comparing process ids picks the route: the in-process component needs no cross-process
        // call.
        if (debugger.Id == Process.GetCurrentProcess().Id)
        {
          Trace("In debugger process, calling directly.");
          var iapi = PlatformObsoleteStatics.Instance.Components.Get<DebuggerHostServer>();
          iapi.AttachToProcess(pid);
        }
        else
        {
          Trace("In remote process, calling ROT-way.");
          // The remote object is late-bound, so the method is found by its name string; renaming
          // AttachToProcess on the server would break this only at run time.
          var iapi = DebuggerHostServer.GetInstanceDynamic((uint) debugger.Id, sProductName);
          Trace("Remote instance gotten OK.");
          iapi.GetType().InvokeMember("AttachToProcess", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, iapi, new object[] {pid});
        }
      }
      catch(Exception ex)
      {
        // The bare throw keeps the original exception and stack; the trace records only the
        // rendered message.
        Trace(string.Format("AttachDebugger FAIL. {0}", ExceptionRenderer.RenderException(ex).Message));
        throw;
      }

      Trace("AttachDebugger WIN.");
    }

    public static void DetachAll([NotNull] Process debugger, [NotNull] string sProductName)
    {
      if (debugger == null) throw new ArgumentNullException("debugger");
      if (sProductName == null) throw new ArgumentNullException("sProductName");

      if (debugger.HasExited) throw new InvalidOperationException(string.Format("The Debugger process does not exist."));

      Trace(string.Format("DetachAll: Calling debugger {0} to detach from all processes.", debugger.Id));

      try
      {
        if (debugger.Id == Process.GetCurrentProcess().Id)
        {
          Trace("In debugger process, calling directly.");
          var iapi = PlatformObsoleteStatics.Instance.Components.Get<DebuggerHostServer>();
          iapi.DetachAll();
        }
        else
        {
          Trace("In remote process, calling ROT-way.");
          var iapi = DebuggerHostServer.GetInstanceDynamic((uint) debugger.Id, sProductName);
          Trace("Remote instance gotten OK.");
          // Same late-bound call by name, with no arguments.
          iapi.GetType().InvokeMember("DetachAll",
                                      BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null,
                                      iapi, EmptyArray<object>.Instance);
        }
      }
      catch (Exception ex)
      {
        Trace(string.Format("DetachAll FAIL. {0}", ExceptionRenderer.RenderException(ex).Message));
        throw;
      }

      Trace("DetachAll WIN.");
    }

    /// <summary>
    /// Writes to the log only when DebuggerHostServer.OptionTrace is set, tagging each line with
    /// the current process id.
    /// </summary>
    private static void Trace(string message)
    {
      if (DebuggerHostServer.OptionTrace)
        Logger.LogMessage("[DebuggerHost.Client]({0}) {1}", Process.GetCurrentProcess().Id, message);
    }
  }
}
