/*
 * Reads the processor architecture once, in ProcessorUtil's static constructor, and turns
 * architecture values into display names. Architecture comes from GetSystemInfo, which describes
 * the system as the current process sees it. NativeArchitecture comes from GetNativeSystemInfo,
 * which reports the real hardware when a 32-bit process runs on 64-bit Windows.
 */
using System;

using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

// ReSharper disable InconsistentNaming
namespace JetBrains.Util.Interop
{
  public static class ProcessorArchitectureEx
  {
    [NotNull]
    public static string ToPresentableString(this ProcessorArchitecture processorArchitecture)
    {
      switch (processorArchitecture)
      {
        case ProcessorArchitecture.INTEL:
          return "Intel";
        case ProcessorArchitecture.MIPS:
          return "MIPS";
        case ProcessorArchitecture.ALPHA:
          return "Alpha";
        case ProcessorArchitecture.PPC:
          return "PPC";
        case ProcessorArchitecture.SHX:
          return "SHX";
        case ProcessorArchitecture.ARM:
          return "ARM";
        case ProcessorArchitecture.IA64:
          return "IA64";
        case ProcessorArchitecture.ALPHA64:
          return "Alpha 64";
        case ProcessorArchitecture.MSIL:
          return "MSIL";
        case ProcessorArchitecture.AMD64:
          return "AMD 64";
        case ProcessorArchitecture.IA32_ON_WIN64:
          return "x86 on Win64";
      }

      // Any value not named above throws.
      throw new ArgumentOutOfRangeException("processorArchitecture");
    }
  }

  public static class ProcessorUtil
  {
    public static readonly ProcessorArchitecture Architecture;
    public static readonly ProcessorArchitecture NativeArchitecture;

    static unsafe ProcessorUtil()
    {
      SYSTEM_INFO system_info = new SYSTEM_INFO();
      Kernel32Dll.GetSystemInfo(&system_info);
      Architecture = system_info.wProcessorArchitecture;
      try
      {
        // On systems without the GetNativeSystemInfo export, the missing entry point is ignored
        // and the structure still holds the GetSystemInfo result, so NativeArchitecture then
        // equals Architecture.
        Kernel32Dll.GetNativeSystemInfo(&system_info);
      }
      catch (EntryPointNotFoundException)
      {
      }
      NativeArchitecture = system_info.wProcessorArchitecture;
    }
  }
}
