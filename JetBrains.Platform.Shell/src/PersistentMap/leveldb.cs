/*
 * Provides an exception that carries only a message, and a helper that copies a native
 * null-terminated ANSI byte buffer into a managed string.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Util.dataStructures;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.Application.PersistentMap
{
  public class DBException : Exception
  {
    public DBException(string message)
      : base(message)
    {
    }
  }

  #region Helpers

  internal class PersistentDBHelpers
  {
    /// <summary>
    /// The pointer must reach a zero byte, because reading stops only there.
    /// </summary>
    private static unsafe string Bytes2AnsiStr(byte* bytes)
    {
      return Marshal.PtrToStringAnsi(new IntPtr(bytes));
    }
  }

  #endregion
}
