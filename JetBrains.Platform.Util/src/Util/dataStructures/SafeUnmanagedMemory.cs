using System;
using System.Runtime.InteropServices;

namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// Use to allocate unmanaged memory and automatically free it on the Dispose call.
  /// Use SafeUnmanagedMemory.Alloc to get an instance.
  /// </summary>
  public unsafe struct SafeUnmanagedMemory : IDisposable
  {
    private IntPtr myPtr;
    public IntPtr Ptr { get { return myPtr; } }

    /// <summary>
    /// Exposes the block as a byte pointer. Its size is not tracked, so bounds are up to the
    /// caller.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021")]
    public Byte* RawPtr { get { return (Byte*) Ptr.ToPointer(); } }

    /// <summary>
    /// AllocHGlobal throws OutOfMemoryException when the allocation fails, and the memory is not
    /// zeroed.
    /// </summary>
    private SafeUnmanagedMemory(int size)
    {
      myPtr = Marshal.AllocHGlobal(size);
    }

    public static SafeUnmanagedMemory Alloc(int size)
    {
      return new SafeUnmanagedMemory(size);
    }

    /// <summary>
    /// If myPtr is default or null, has no effect.
    /// </summary>
    public void Dispose()
    {
      // Being a struct, copies share the pointer. Disposing one copy does not reset the others, so
      // the block must be freed through only one of them.
      if (myPtr != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(myPtr);
        myPtr = IntPtr.Zero;
      }
    }
  }
}
