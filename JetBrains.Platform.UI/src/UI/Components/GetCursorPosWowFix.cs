/*
 * Replaces the start of user32's GetCursorPos in this process with a jump to a managed function
 * that reads the position through GetCursorInfo. The constructor installs the patch only when
 * IsEnvironmentAffected holds: a 32-bit process on NT version 6.0 or earlier with more than 2 MiB
 * of free virtual address space. Installation looks up the export, builds a trampoline in newly
 * allocated memory, then overwrites the first five bytes of the export with a relative jump. A
 * static flag limits this to one patch per process, and a static list keeps the delegate
 * reachable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Interop.WinApi;
using Declarations = JetBrains.Interop.WinApi.Declarations;
using JetBrains.UI.Avalon.Interop;
using JetBrains.Util;
using JetBrains.Util.Memory;

namespace JetBrains.UI.Components
{
  [ShellComponent]
  public class GetCursorPosWowFix
  {
    private static readonly byte InstructionCodeJmp = 0xE9;
    private static readonly int SizeofJmpInstruction = 5;
    private static readonly List<Delegate> myCacheDelegates = new List<Delegate>();

    public GetCursorPosWowFix()
    {
      if (!IsEnvironmentAffected())
        return;
      InstallRewriteHook();
    }    

    private unsafe delegate int GetCursorPosDelegate(POINT* lpPoint);

    /// <summary>
    /// Set before patching begins, so even a failed attempt is never retried.
    /// </summary>
    private static bool myIsEverHooked;

    public static unsafe bool IsEnvironmentAffected()
    {      
      if (Environment.OSVersion.Platform != PlatformID.Win32NT) 
        return false;

      // Major version 7 or higher, or 6 with a minor version above 0, returns false; for example
      // 6.1 is not affected, while 6.0 and 5.x go on to the remaining checks.
      if (Environment.OSVersion.Version.Major > 6)
        return false;

      if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 0)
        return false;

      // The jump encoding below uses 32-bit addresses, so 64-bit processes are excluded here.
      if (IntPtr.Size == 8)
        return false;

      MEMORYSTATUSEX m = MEMORYSTATUSEX.NewWithSize();

      Kernel32Dll.GlobalMemoryStatusEx(&m);

      // ullAvailVirtual is in bytes, so the threshold is 2,097,152 bytes.
      if (m.ullAvailVirtual <= 2 * 1024 * 1024)
        return false;      
      
      return true;      
    }           

    /// <summary>
    /// Has the same shape as the native export: it copies the cursor's screen position into the
    /// caller's POINT and returns 1, a nonzero success value.
    /// </summary>
    private static unsafe int GetCursorPos(POINT* lpPoint)
    {
      var cI = Declarations.Structures.CURSORINFO.NewWithSize();
      
      User32Dll.GetCursorInfo(&cI);

      *lpPoint = cI.ptScreenPos;

      Logger.LogMessage("[GetCursorPos] Calling.");

      return 1;
    }
    
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/ms648382(v=aware).aspx
    /// </summary>
    private static unsafe void InstallRewriteHook()
    {
      if (myIsEverHooked)
        return;

      myIsEverHooked = true;

      Delegate getCursorPosFunc = new GetCursorPosDelegate(GetCursorPos);

      // The delegate must stay reachable for as long as native code holds its function pointer;
      // otherwise the GC could collect it and leave the jump pointing at freed code.
      myCacheDelegates.Add(getCursorPosFunc);

      void* myDelegate = (void*)Marshal.GetFunctionPointerForDelegate(getCursorPosFunc);

      // Moves exactly five bytes, the size of one jump instruction, which is the smallest value
      // SpliceHookAddr accepts.
      SpliceHookFunc("user32.dll", "GetCursorPos", myDelegate, 5);
    }

    /// <summary>
    /// Writes a five-byte relative jump: the opcode, then a 32-bit offset measured from the end of
    /// the instruction. For example, addr 0x1000 and target 0x2000 give 0x2000 - 0x1005 = 0xFFB.
    /// </summary>
    private static unsafe void MakeJmp(void* addr, void* to)
    {
      byte* pAddr = (byte*)addr;

      *pAddr = InstructionCodeJmp;

      *(uint*)(pAddr + 1) = (uint)to - ((uint)addr + (uint)SizeofJmpInstruction);
    }

    /// <summary>
    /// http://www.codeproject.com/Articles/44326/MinHook-The-Minimalistic-x-x-API-Hooking-Li
    /// </summary>
    private static unsafe void* SpliceHookAddr(void* pfnExisting, void* pfnNew, int nBytesToMove)
    {
      // The displaced bytes must hold the whole jump written over the original entry.
      if (nBytesToMove < SizeofJmpInstruction)
      {
        var ex = new ArgumentException("The jump size does not fit into the reallocated bytes.");
        
        throw ex;
      }

      byte* pNew = (byte*)Kernel32Dll.VirtualAlloc(null, (IntPtr)4096, 0x3000, 0x40);

      if (pNew == null)
        throw new Win32Exception("VirtualAlloc failed for the new entry point.");

      // The new block becomes a trampoline: the original first bytes, followed by a jump back to
      // the rest of the original function.
      MemoryUtil.CopyMemory((byte*)pfnExisting, pNew, nBytesToMove);

      MakeJmp(pNew + nBytesToMove, (byte*)pfnExisting + nBytesToMove);

      Declarations.Structures.MEMORY_BASIC_INFORMATION info;

      // The page properties are needed to change the protection of the region holding the original
      // entry.
      if (Kernel32Dll.VirtualQuery(pfnExisting, &info, (IntPtr)sizeof(Declarations.Structures.MEMORY_BASIC_INFORMATION)) == IntPtr.Zero)
        throw new Win32Exception("Could not query the mempory page of the existing function for its properties.");

      // The old protection is saved into info.Protect, so it can be restored after the jump is
      // written.
      if (!Kernel32Dll.VirtualProtect(info.BaseAddress, info.RegionSize, 0x40, &info.Protect).ToBool())
        throw new Win32Exception("Could not change memory protection of the existing function to enable writing.");

      MakeJmp(pfnExisting, pfnNew);

      uint pagePrevFlags;

      if (!Kernel32Dll.VirtualProtect(info.BaseAddress, info.RegionSize, info.Protect, &pagePrevFlags).ToBool())
        throw new Win32Exception("Could not restore memory protection of the existing function to its original value.");

      // Returns the trampoline, through which the original behaviour can still be reached.
      return (void*)pNew;
    }

    private static unsafe void* SpliceHookFunc(string sModuleToHook, string sFuncToHook, void* pfnNewFunc, int nBytesToMove)
    {
      // Only looks up a module that is already loaded; if the module is not loaded, this fails
      // with the exception below.
      void* hModule = Kernel32Dll.GetModuleHandleW(sModuleToHook);

      if (hModule == null)
      {
        var ex = new Win32Exception("Could not get the module handle to the module to hook.");
        
        throw ex;
      }

      void* pfnExisting = Kernel32Dll.GetProcAddress(hModule, sFuncToHook);

      if (pfnExisting == null)
      {
        var ex = new Win32Exception("Could not get the address of the procedure to hook.");
        throw ex;
      }

      return SpliceHookAddr(pfnExisting, pfnNewFunc, nBytesToMove);
    }
  }
}
