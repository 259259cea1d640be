/*
 * Reads a REG_SZ value through the native Win32 registry calls rather than RegistryKey methods, so
 * the caller can add its own access bits when the subkey is opened. It opens the subkey under the
 * root handle of keyBase, queries the value twice (first its size, then its data) and closes the
 * key in a finally block. A missing subkey or value gives null without a report. Other failures,
 * including a value of another type, go to onerror and also give null.
 */
#region Using directives

using System;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using Microsoft.Win32;
using Win32Exception = System.ComponentModel.Win32Exception;
using JetBrains.Interop.WinApi.Declarations.Constants;

#endregion

namespace JetBrains.Util.Interop
{
  public static partial class RegistryEx
  {
    /// <summary>
    /// Reads a REG_SZ value; null when the key or value is missing or on an
    /// error, which goes to <paramref name="onerror"/>.
    /// </summary>
    private static unsafe string TryGetStringValueCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, [NotNull] string dataname, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (dataname == null)
        throw new ArgumentNullException("dataname");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      // A null root handle ends the read with null, and no further report is made here.
      var hkeyRoot = GetRootHKey(keyBase, onerror);
      if (hkeyRoot == null)
        return null;

      void* phkResult;
      // The caller's flag is OR-ed with KEY_READ, so its bits are added to plain read access.
      var rc = (WinError) Advapi32Dll.RegOpenKeyExW(hkeyRoot, subkey, 0, (uint) KeyAccessRights.KEY_READ | (uint) keyArchitectureFlag, &phkResult);

      // A missing subkey is an ordinary outcome rather than an error, so onerror is not called.
      if (rc == WinError.ERROR_FILE_NOT_FOUND)
        return null;

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for reading.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return null;
      }

      // The try starts only after a successful open, so the finally closes a handle that was
      // actually opened.
      try
      {
        // The first call asks for the size, the second reads the characters.
        uint type, size = 0;
        // With a null data pointer, this call only fills in the value's type and its size in
        // bytes.
        rc = (WinError) Advapi32Dll.RegQueryValueExW(phkResult, dataname, null, &type, null, &size);

        if (rc == WinError.ERROR_FILE_NOT_FOUND)
          return null;

        // The type is checked before any data is read, so a DWORD or binary value is never read as
        // characters.
        if (rc == WinError.ERROR_SUCCESS && type != (uint) RegValueType.REG_SZ)
        {
          onerror.Handle(new InvalidOperationException(string.Format("Error reading the {2} value of {0} Registry key in {1} hive as a string. The data value is of an unexpected type {3}.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname), ((RegValueType) type))));
          return null;
        }

        if (rc == WinError.ERROR_SUCCESS)
        {
          // The size is in bytes, so it is divided by the two-byte char size, and one slot is
          // added. For example, "abc" stored with its terminator takes 8 bytes, which gives a
          // 5-char buffer.
          var buffer = new char[size / sizeof(char) + 1];
          fixed (char* pBuffer = buffer)
            rc = (WinError) Advapi32Dll.RegQueryValueExW(phkResult, dataname, null, &type, (byte*) pBuffer, &size);
          // The second call sets size to the bytes it actually wrote. For 8 bytes, the string is
          // "abc\0", and TrimEnd drops the stored terminator.
          if (rc == WinError.ERROR_SUCCESS)
            return new string(buffer, 0, (int) (size / sizeof(char))).TrimEnd('\0');
        }

        // This is reached when either query fails with a code other than a missing value, for
        // example when the second read fails.
        onerror.Handle(new InvalidOperationException(string.Format("Error reading the {2} value of {0} Registry key in {1} hive.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname)), new Win32Exception((int) rc)));
        return null;
      }
      finally
      {
        // A failed close is reported through onerror, but it does not change the value already
        // being returned.
        if (Advapi32Dll.RegCloseKey(phkResult) != 0)
          onerror.Handle(
            new InvalidOperationException(
              "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hkeyRoot) + " hive after it was opened for reading.", new Win32Exception()));
      }
    }
  }
}
