using System;

namespace JetBrains.Interop.WinApi
{
  public static class IntPtrEx
  {
    /// <summary>
    /// The handle as the untyped pointer the raw P/Invoke declarations take.
    /// </summary>
    public static unsafe void* Instance(this IntPtr handle)
    {
      return (void*)handle;
    }
  }
}
