using System;
using JetBrains.Interop.WinApi;
namespace JetBrains.UI.Interop
{
  /// <summary>
  /// Provides access to parameters of a Windows hook as is done in WIN32 (unmanaged) code.
  /// </summary>
  /// <remarks>
  /// These values can be addressed to unmanaged structures using Marshalling, or interpreted
  /// directy as INT_PTRs.
  /// </remarks>
  public struct HookEventArgs
  {
    public readonly int HookCode;
    public readonly IntPtr lParam;
    public readonly IntPtr wParam;

    public HookEventArgs(int hookCode, IntPtr wParam, IntPtr lParam)
    {
      HookCode = hookCode;
      this.wParam = wParam;
      this.lParam = lParam;
    }

    /// <summary>
    /// Each getter only reinterprets lParam; the caller must pick the structure that matches the
    /// hook type and HookCode, and the pointer is valid only while the hook call is running.
    /// </summary>
    public unsafe CWPRETSTRUCT* GetCwpRetStruct()
    {
      return ((CWPRETSTRUCT*)((void*)lParam));
    }

    public unsafe CWPSTRUCT* GetCwpStruct()
    {
      return ((CWPSTRUCT*)((void*)lParam));
    }

    public unsafe MOUSEHOOKSTRUCT* GetMouseHookStruct()
    {
      return ((MOUSEHOOKSTRUCT*)((void*)lParam));
    }

    public unsafe MSG* GetMsgStruct()
    {
      return ((MSG*)((void*)lParam));
    }

    public unsafe MSLLHOOKSTRUCT* GetMsLlHookStruct()
    {
      return ((MSLLHOOKSTRUCT*)((void*)lParam));
    }

    //_____________________________________________________________________________________
    public override string ToString()
    {
      // Casting to unsigned types prints negative codes and pointers as raw hex, e.g. -1 prints as
      // FFFFFFFF.
      return String.Format(
        "(HookCode={0:X8},wParam={1:X16},lParam={2:X16})",
        (UInt32)HookCode, (UInt64)(wParam.ToInt64()), (UInt64)(lParam.ToInt64()));
    }
  }
}
