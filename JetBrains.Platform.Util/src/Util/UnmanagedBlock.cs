/*
 * Owns a block of unmanaged memory from Marshal.AllocHGlobal, wrapped in a SafeHandle subclass
 * that frees it with FreeHGlobal on Dispose or, failing that, when the handle is finalized.
 * Factory methods allocate a block of a given size and fill it from a byte array, a stream or a
 * file through Marshal.Copy. Pointer and GetPointerToOffset expose raw addresses, which must not
 * be used after the block is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace JetBrains.Util
{
  ///<summary>
  /// Wrapper over unmanaged block of bytes allocated by marshal
  ///</summary>
  [DebuggerNonUserCode]
  public class UnmanagedBlock : IDisposable
  {
    private readonly int myLength;
    private readonly UnmanagedBlockHandle myPointer;

    private UnmanagedBlock(IntPtr pointer, int length)
    {
      myPointer = new UnmanagedBlockHandle(pointer);
      myLength = length;
    }

    public int Length { get { return myLength; } }
    public IntPtr Pointer
    {
      get 
      {
        // Throws instead of returning the address of memory that has already been freed.
        if (myPointer.IsClosed)
          throw new InvalidOperationException("UnmanagedBlock is already disposed");

        return myPointer.DangerousGetHandle();
      }
    }

    public IntPtr GetPointerToOffset(int offset)
    {
      return new IntPtr(Pointer.ToInt64() + offset);
    }

    public bool IsDisposed { get { return myPointer.IsClosed; } }

    public void Dispose()
    {
      // The check makes repeated Dispose calls do nothing.
      if (!IsDisposed)
        myPointer.Dispose();
    }

    public static UnmanagedBlock Alloc(int bytes)
    {
      return new UnmanagedBlock(Marshal.AllocHGlobal(bytes), bytes);
    }

    public static UnmanagedBlock FromArray(byte[] bytes)
    {
      UnmanagedBlock unmanagedBlock = Alloc(bytes.Length);
      Marshal.Copy(bytes, 0, unmanagedBlock.Pointer, bytes.Length);

      return unmanagedBlock;
    }

    public static UnmanagedBlock CreateFromFile(FileSystemPath path)
    {
      // The file stream is closed once its contents are copied; the returned block belongs to the
      // caller, who must dispose it.
      using (Stream fileStream = path.OpenFileForReading())
        return CreateFromStream(fileStream);
    }

    public static UnmanagedBlock CreateFromStream(Stream stream)
    {
      return CreateFromStream(stream, (int) stream.Length);
    }

    public static UnmanagedBlock CreateFromStream(Stream stream, int length)
    {
      UnmanagedBlock unmanagedBlock = Alloc(length);
      const int chunkSize = 8192;
      byte[] buffer = new byte[chunkSize];
      int offset = 0;
      while (offset < length)
      {
        // At most 8192 bytes are copied per read; if Read returns zero before length bytes arrive,
        // the loop stops and only the bytes read so far are filled in.
        int bytesRead = stream.Read(buffer, 0, Math.Min(length - offset, chunkSize));
        if (bytesRead <= 0)
          break;

        Marshal.Copy(buffer, 0, unmanagedBlock.GetPointerToOffset(offset), bytesRead);
        offset += bytesRead;
      }
      return unmanagedBlock;
    }

    private class UnmanagedBlockHandle : SafeHandle
    {
      /// <summary>
      /// Zero is passed as the invalid value and ownsHandle is true, so this handle frees the
      /// memory itself.
      /// </summary>
      public UnmanagedBlockHandle(IntPtr ptr) : base(IntPtr.Zero, true)
      {
        SetHandle(ptr);
      }

      [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode=true)]
      protected override bool ReleaseHandle()
      {
        Marshal.FreeHGlobal(handle);
        return true;
      }

      public override bool IsInvalid
      {
        get { return handle == IntPtr.Zero; }
      }
    }
  }
}
