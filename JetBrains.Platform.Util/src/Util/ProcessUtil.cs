/*
 * Windows process helpers built on a Toolhelp32 process snapshot, whose parent and child ids drive
 * GetChildren, GetParent and KillTree. Processes can also be killed by exact name or regex.
 * ShutdownGracefully posts WM_CLOSE to a process's visible windows, then polls until a deadline or
 * arms a WinForms timer, optionally killing the process when time runs out. An alternative
 * enumeration decodes raw ZwQuerySystemInformation output with the little-endian readers GetInt
 * and GetIntPtr.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

// ReSharper disable InconsistentNaming

namespace JetBrains.Util
{
  public static class ProcessUtil
  {
    /// <summary>
    /// Takes one snapshot and opens every process whose parent id matches; a child that cannot be
    /// opened, for example because it exited after the snapshot, is logged and dropped, and a
    /// failing snapshot yields an empty list instead of an exception.
    /// </summary>
    [NotNull]
    public static List<Process> GetChildren([NotNull] this Process process)
    {
      if (process == null)
        throw new ArgumentNullException("process");
      try
      {
        var parentProcessId = process.Id;
        return GetProcessInfos_Toolhelp32()
          .Where(info => info.ParentProcessId == parentProcessId)
          .Select(info =>
                    {
                      try
                      {
                        return Process.GetProcessById(info.ProcessId);
                      }
                      catch (Exception e)
                      {
                        Logger.LogExceptionSilently(e);
                        return null;
                      }
                    }).WhereNotNull()
          .ToList();
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return new List<Process>();
      }
    }

    /// <summary>
    /// Returns null when the process is missing from the snapshot (First throws and the catch
    /// handles it), when its parent id is 0, or when no snapshot entry has the parent id, so
    /// GetProcessById is only called for a listed id.
    /// </summary>
    [CanBeNull]
    public static Process GetParent([NotNull] this Process process)
    {
      if (process == null)
        throw new ArgumentNullException("process");
      try
      {
        var infos = GetProcessInfos_Toolhelp32();
        var infoMe = infos.First(pi => pi.ProcessId == process.Id);
        if (infoMe.ParentProcessId == 0)
          return null;
        if (!infos.Any(info => info.ProcessId == infoMe.ParentProcessId))
          return null;
        return Process.GetProcessById(infoMe.ParentProcessId);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    /// <summary>
    /// Compares ProcessName whole and case-insensitively; WaitForExit(0) is true for an already
    /// exited process, so only running ones are killed, and a failing Kill is dropped so the loop
    /// continues.
    /// </summary>
    public static void KillByProcessName([NotNull] string processName)
    {
      if (processName == null) throw new ArgumentNullException("processName");
      foreach (var process in Process.GetProcesses())
      {
        if (string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase) &&
            !process.WaitForExit(0))
        {
          try
          {
            process.Kill();
          }
          catch (Exception e)
          {
            Logger.DropException(e);
          }
        }
      }
    }

    public static void KillByProcessName([NotNull] string processNamePattern, RegexOptions regexOptions)
    {
      if (processNamePattern == null) throw new ArgumentNullException("processNamePattern");
      var regex = new Regex(processNamePattern, regexOptions);
      foreach (var process in Process.GetProcesses())
      {
        // Match succeeds on any substring unless the pattern is anchored, so "note" also kills
        // "notepad".
        if (regex.Match(process.ProcessName).Success && !process.WaitForExit(0))
        {
          try
          {
            process.Kill();
          }
          catch (Exception e)
          {
            Logger.DropException(e);
          }
        }
      }
    }

    public static void KillTree(this Process process)
    {
      new ProcessTreeHelper(GetProcessInfos_Toolhelp32(), process.Id).Do();
    }

    public static bool ShutdownGracefully([NotNull] this Process process, ShutdownFlags flags, TimeSpan timeout)
    {
      if (process == null)
        throw new ArgumentNullException("process");

      if (process.HasExited)
        return true;

      var flagWaitSynchronously = ((flags & ShutdownFlags.WaitSynchronously) != 0);
      var flagKillAfterTimeout = ((flags & ShutdownFlags.KillAfterTimeout) != 0);
      if (flagWaitSynchronously || flagKillAfterTimeout)
      {
        // Both waiting modes need a deadline, so a zero timeout with either flag is rejected
        // before anything is sent.
        if (timeout == default(TimeSpan))
        {
          throw new InvalidOperationException(
            string.Format("The flags require that we wait, but a valid timeout has not been specified."));
        }
      }

      var timeoutPollInterval = TimeSpan.FromMilliseconds(100);

      process.SendShutdownControl();
      var dtWaitStart = DateTime.Now;

      if (flagWaitSynchronously)
      {
        // Polls every 100 ms, so a 2 second timeout gives about 20 checks before giving up.
        while (DateTime.Now < dtWaitStart + timeout && !process.HasExited)
          Thread.Sleep(timeoutPollInterval);
        try
        {
          // Kill runs even if the process exited during the wait; any exception from it or from
          // WaitForExit is logged, and the result still comes from HasExited.
          if (flagKillAfterTimeout)
          {
            process.Kill();
            process.WaitForExit();
          }
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
        }
        // Returns whether the process has exited after the synchronous wait.
        return process.HasExited;
      }
      // Here the kill is left to a WinForms timer, whose Tick runs only through the calling
      // thread's message loop; each tick disposes the timer once the process has exited, or kills
      // the process after the deadline.
      if (flagKillAfterTimeout)
      {
        var timer = new System.Windows.Forms.Timer {Interval = (int) timeoutPollInterval.TotalMilliseconds, Enabled = true};
        timer.Tick += delegate
                        {
                          try
                          {
                            if (process.HasExited)
                            {
                              timer.Dispose();
                              return;
                            }
                            if (DateTime.Now >= dtWaitStart + timeout)
                            {
                              try
                              {
                                process.Kill();
                              }
                              catch (Exception e)
                              {
                                Logger.LogExceptionSilently(e);
                              }
                              timer.Dispose();
                            }
                          }
                          catch (Exception e)
                          {
                            Logger.LogException(e);
                          }
                        };
      }
      // In the timer and no-flag cases this is read right after WM_CLOSE is posted, so it is often
      // false even if the process closes later.
      return process.HasExited;
    }

    /// <summary>
    /// Determines whether a process is admin, or running elevated for UAC purposes.
    /// </summary>
    /// <returns>true if admin or elevated, otherwise false.</returns>
    public static bool IsRunningElevated()
    {
      // Checks role membership of the current token; under UAC a non-elevated administrator's
      // filtered token is not in the Administrators role.
      var wi = WindowsIdentity.GetCurrent();
      if (wi == null) return false;
      var wp = new WindowsPrincipal(wi);
      return wp.IsInRole(WindowsBuiltInRole.Administrator);
    }

    #region Implementation

    /// <summary>
    /// Neither flag only posts WM_CLOSE; KillAfterTimeout kills at the deadline, inline when
    /// combined with WaitSynchronously, otherwise from a timer.
    /// </summary>
    [Flags]
    public enum ShutdownFlags
    {
      WaitSynchronously = 1,
      KillAfterTimeout = 2,
    }

    private struct ProcessInfo
    {
      public readonly string Name;
      public readonly int ParentProcessId;
      public readonly int ProcessId;

      public ProcessInfo(int parentProcessId, int processId, string name)
      {
        ParentProcessId = parentProcessId;
        ProcessId = processId;
        Name = name;
      }
    }

    /// <summary>
    /// Reads a little-endian 32-bit integer: bytes 01 02 00 00 give 0x0201 = 513, and a top byte of
    /// 0x80 or more makes the result negative.
    /// </summary>
    private static int GetInt([NotNull] byte[] buffer, int offset)
    {
      return
        (buffer[offset + 0] << (8 * 0)) |
        (buffer[offset + 1] << (8 * 1)) |
        (buffer[offset + 2] << (8 * 2)) |
        (buffer[offset + 3] << (8 * 3));
    }

    /// <summary>
    /// Kills a process and its descendants from a fixed list of snapshot rows; Do runs Gather
    /// before Kill because Gather's check for revisited ids is what lets Kill's recursion
    /// terminate.
    /// </summary>
    private sealed class ProcessTreeHelper
    {
      private readonly ICollection<int> myProcessIds = new JetHashSet<int>();
      private readonly IEnumerable<ProcessInfo> myProcessInfos;
      private readonly int myRootProcessId;

      public ProcessTreeHelper(IEnumerable<ProcessInfo> processInfos, int rootProcessId)
      {
        myProcessInfos = processInfos;
        myRootProcessId = rootProcessId;
      }

      public void Do()
      {
        Gather(myRootProcessId);
        Kill(myRootProcessId);
      }

      private void Gather(int processId)
      {
        myProcessIds.Add(processId);
        foreach (var info in myProcessInfos)
        {
          if (processId == info.ParentProcessId)
          {
            // A process listed as its own parent, or any id reached twice, throws before anything
            // is killed.
            if (myProcessIds.Contains(info.ProcessId))
            {
              throw new InternalErrorException(
                string.Format("Recursion in process tree for process id {0}", info.ProcessId));
            }
            Gather(info.ProcessId);
          }
        }
      }

      /// <summary>
      /// Recurses into children before handling the process itself, so a process is killed only
      /// after all its descendants.
      /// </summary>
      private void Kill(int processId)
      {
        foreach (var info in myProcessInfos)
        {
          if (processId == info.ParentProcessId)
            Kill(info.ProcessId);
        }
        // A process that has already gone is skipped, because GetProcessById fails for an unknown id.
        Process process;
        try
        {
          process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
          return;
        }
        using (process)
        {
          // Already exited processes are skipped and a failing Kill is ignored, so the rest of the
          // tree is still handled.
          if (!process.WaitForExit(0))
          {
            try
            {
              process.Kill();
            }
            catch
            {
            }
          }
        }
      }
    }

    private static IntPtr GetIntPtr([NotNull] byte[] buffer, int offset)
    {
      switch (IntPtr.Size)
      {
        case 4:
          return new IntPtr(
            (buffer[offset + 0] << (8 * 0)) |
            (buffer[offset + 1] << (8 * 1)) |
            (buffer[offset + 2] << (8 * 2)) |
            (buffer[offset + 3] << (8 * 3)));
        case 8:
          // Each byte is widened to long before shifting, because an int shift uses only the low
          // five bits of its count and would fold the upper bytes onto the lower ones.
          return new IntPtr(
            ((long) buffer[offset + 0] << (8 * 0)) |
            ((long) buffer[offset + 1] << (8 * 1)) |
            ((long) buffer[offset + 2] << (8 * 2)) |
            ((long) buffer[offset + 3] << (8 * 3)) |
            ((long) buffer[offset + 4] << (8 * 4)) |
            ((long) buffer[offset + 5] << (8 * 5)) |
            ((long) buffer[offset + 6] << (8 * 6)) |
            ((long) buffer[offset + 7] << (8 * 7)));
        default:
          throw new InternalErrorException("Unknown pointer size");
      }
    }

    private static unsafe List<ProcessInfo> GetProcessInfos_Toolhelp32()
    {
      var hSnapshot = Kernel32Dll.CreateToolhelp32Snapshot(/*TH32CS_SNAPPROCESS*/ 0x2, /* unused */ 0);
      if ((IntPtr) hSnapshot == (IntPtr) WinDef.INVALID_HANDLE_VALUE)
        throw new Win32Exception();
      try
      {
        var result = new List<ProcessInfo>();
        var pe32 = PROCESSENTRY32.NewWithSize();
        // Walks the snapshot with First and Next until Next returns 0; if First fails the list
        // stays empty and the error check alone decides the outcome.
        if (Kernel32Dll.Process32FirstW(hSnapshot, &pe32) != 0)
        {
          do
          {
            result.Add(new ProcessInfo(
                         (int) pe32.th32ParentProcessID,
                         (int) pe32.th32ProcessID,
                         new string(pe32.szExeFile)));
          } while (Kernel32Dll.Process32NextW(hSnapshot, &pe32) != 0);
        }
        var getLastError = Marshal.GetLastWin32Error();
        // Enumeration must end with the no-more-entries code; any other last error throws, while
        // finally still closes the snapshot handle.
        if (getLastError != /*ERROR_NO_MORE_FILES*/ 0x12)
          throw new Win32Exception(getLastError);
        return result;
      }
      finally
      {
        Kernel32Dll.CloseHandle(hSnapshot);
      }
    }

    private static IEnumerable<ProcessInfo> GetProcessInfos_ZwQuerySystemInformation()
    {
      byte[] data = new byte[0x1000];
      uint returnedSize = 0;
      // Retries with a doubled buffer while the status is the length mismatch code, so 4096 bytes
      // grow to 8192, 16384 and so on; any other negative status throws.
      for (;;)
      {
        var result = Win32Declarations.ZwQuerySystemInformation(
          Win32Declarations.SYSTEM_INFORMATION_CLASS.SystemProcessInformation, data, (uint) data.Length, ref returnedSize);
        if (unchecked((uint) result) != 0xC0000004U) // STATUS_INFO_LENGTH_MISMATCH
        {
          if (unchecked((int) result) < 0)
            throw new COMException("ZwQuerySystemInformation failed", (int) result);
          break;
        }
        data = new byte[data.Length*2];
      }
      var infosList = new List<ProcessInfo>();
      int offset = 0;
      for (;;)
      {
        var nextEntryOffset = GetInt(data, offset);
        // Offsets are computed from each entry's start: the name pointer is read 60 bytes in, the
        // process id 8 bytes after it on 32-bit or 12 on 64-bit, and the parent id 4 bytes after
        // that.
        var offset_ImageNameBuffer = offset
                                     + 4 /* SYSTEM_PROCESS_INFORMATION.NextEntryOffset */
                                     + 52 /* SYSTEM_PROCESS_INFORMATION fields before ImageName */
                                     + 2 /* SYSTEM_PROCESS_INFORMATION.ImageName.Length */
                                     + 2 /* SYSTEM_PROCESS_INFORMATION.ImageName.MaximumLength */;
        var offset_UniqueProcessId = offset_ImageNameBuffer
                                     + IntPtr.Size /* SYSTEM_PROCESS_INFORMATION.ImageName.Buffer */
                                     + 4 /* SYSTEM_PROCESS_INFORMATION.BasePriority */;
        var parentProcessId = GetInt(data, offset_UniqueProcessId + 4 /* SYSTEM_PROCESS_INFORMATION.InheritedFromUniqueProcessId */);
        var processId = GetInt(data, offset_UniqueProcessId + 0 /* SYSTEM_PROCESS_INFORMATION.UniqueProcessId */);

        var strPtr = GetIntPtr(data, offset_ImageNameBuffer);
        var processName = Marshal.PtrToStringUni(strPtr);
        infosList.Add(new ProcessInfo(parentProcessId, processId, processName));
        // Entries are chained by relative offsets, and an offset of 0 marks the last one.
        if (nextEntryOffset == 0)
          break;
        offset += nextEntryOffset;
      }
      return infosList;
    }

    private static void SendShutdownControl([NotNull] this Process process)
    {
      if (process == null)
        throw new ArgumentNullException("process");

      // Only visible top-level windows of the process get WM_CLOSE, queued without waiting, so a
      // process with no such window gets no request and only a timeout kill stops it.
      var hwnds = from hwnd in User32Dll.Helpers.GetTopLevelWindowHandles()
                  where User32Dll.Helpers.GetWindowProcessId(hwnd) == process.Id
                  where User32Dll.Helpers.IsWindowVisible(hwnd)
                  select hwnd;
      foreach (var hwnd in hwnds)
        User32Dll.Helpers.PostMessage(hwnd, WindowsMessages.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }


    #endregion
  }

  /// <summary>
  /// Attribute for preventing ReSharper code formatter re-order attributed declarations
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public class NoReorder : Attribute
  {}
}
