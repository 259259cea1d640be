/*
 * Owns one block of unmanaged memory from the COM task allocator, sized in bytes, for passing to
 * native code. Allocate releases any earlier block before taking a new one, and Dispose releases
 * the current one. Address and Length throw until a block exists. Before each free the address
 * field is cleared, so the object does not keep pointing at released memory.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.DataFlow;

namespace JetBrains.Util.Interop {
  public class FixedBuffer : IDisposable {
    //
    // Data
    //
    nint myBufferAddress = IntPtr.Zero;
    int myBufferLength;
    /// <summary>
    /// Call stack captured at the most recent successful Allocate.
    /// </summary>
    string myOriginatingStackTrace;
    bool bInFinalizationQueue = true;

    #region EXPERIMENTAL
    public FixedBuffer() {
      bInFinalizationQueue = false;
    }
    public FixedBuffer(int nLengthToAllocateInBytes) {
      bInFinalizationQueue = false;
      Allocate(nLengthToAllocateInBytes);
    }
    #endregion

    //
    // Publics
    //

    public nint Address {
      get {
        if (myBufferAddress == IntPtr.Zero) {
          throw new InvalidOperationException("The buffer has not been allocated yet.".FormatEx());
        }
        return myBufferAddress;
      }
    }

    public bool IsAllocated {
      get {
        return myBufferAddress != IntPtr.Zero;
      }
    }


    public int Length {
      get {
        if (myBufferAddress == IntPtr.Zero) {
          throw new InvalidOperationException("The buffer has not been allocated to any length.".FormatEx());
        }
        return myBufferLength;
      }
    }

    public void Allocate(int nLengthInBytes) {
      if (nLengthInBytes <= 0) {
        throw new ArgumentOutOfRangeException("nLengthInBytes", nLengthInBytes, "Must be positive.");
      }
      // A repeated request for the current size keeps the existing block and its contents; for
      // example, calling Allocate(64) twice frees nothing on the second call.
      if (nLengthInBytes == this.myBufferLength && myBufferAddress != IntPtr.Zero) {
        return;
      }
      if (myBufferAddress != IntPtr.Zero) {
        nint mba = myBufferAddress;
        myBufferAddress = IntPtr.Zero;
        Marshal.FreeCoTaskMem(mba);
      }
      // Length is stored before allocating. If the allocation throws, the address stays zero, so
      // the Length getter still refuses to report it.
      myBufferLength = nLengthInBytes;
      // Note:  AllocCoTaskMem will throw an OutOfMemoryException
      //        on failure by itself.
      myBufferAddress = Marshal.AllocCoTaskMem(nLengthInBytes);
      if (myBufferAddress == IntPtr.Zero) {
        throw new OutOfMemoryException("CoTaskMemAlloc could not allocate {0} bytes.".FormatEx(nLengthInBytes));
      }
      if (!bInFinalizationQueue) {
        bInFinalizationQueue = true;
      }
      myOriginatingStackTrace = StackTraceUtil.CaptureAndFormatStackTrace();
    }

    //
    // Interface IDisposable
    //
    public void Dispose() {
      if (bInFinalizationQueue) {
        bInFinalizationQueue = false;
      }
      // Repeated calls are harmless: after the first one the address is zero and nothing is freed
      // again.
      if (myBufferAddress != IntPtr.Zero) {
        nint mba = myBufferAddress;
        myBufferAddress = IntPtr.Zero;
        Marshal.FreeCoTaskMem(mba);
      }
    }
  }
}
