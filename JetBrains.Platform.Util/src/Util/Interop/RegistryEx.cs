/*
 * Reads and writes registry keys and values in a chosen registry view through direct Win32 calls
 * rather than through RegistryKey's own methods. Extension methods on a root RegistryKey return a
 * RegistryHiveAccess that stores the key and a view flag: none, the native 64-bit view, or the
 * 32-bit view. Each method of that struct forwards to a private Core method with the stored flag.
 * Each Core method maps the key to a predefined root handle, opens or creates the subkey with the
 * flag ORed into the access mask, does one operation and closes the handle in a finally block.
 * Failures go to the OnError callback and become false or null, while null arguments throw
 * ArgumentNullException.
 */
#region Using directives

using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util.Interop;
using Microsoft.Win32;
using Win32Exception = System.ComponentModel.Win32Exception;
using JetBrains.Interop.WinApi.Declarations.Constants;
using HKEY = JetBrains.Interop.WinApi.Declarations.Constants.HKEY;

#endregion

namespace JetBrains.Util.Interop
{
  /// <summary> Provides extension methods for Registry read/write P/Invoke for more robust operation from 32-bit processes running on 64-bit OS's.  </summary>
  public static partial class RegistryEx
  {
    /// <summary> Provides Registry access methods for a Win32 or Win64 hive depending on the bitness of the running OS and process. </summary>
    public struct RegistryHiveAccess
    {
      /// <summary>
      /// keyBase must be one of the static Registry root objects, otherwise every later call
      /// reports through onerror and fails.
      /// </summary>
      public RegistryHiveAccess([NotNull] RegistryKey keyBase, KeyAccessRights keyArchitectureFlag)
      {
        myKeyBase = keyBase;
        myKeyArchitectureFlag = keyArchitectureFlag;
      }


      /// <summary>
      /// RegCreateKeyExW opens an existing key as well, so true means the subkey exists afterwards,
      /// whether it was created now or not.
      /// </summary>
      public bool CreateKey([NotNull] string subkey, [NotNull] OnError onerror)
      {
        return myKeyBase.TryCreateKeyCore(subkey, myKeyArchitectureFlag, onerror);
      }


      /// <summary>
      /// Also returns true when the subkey is already absent, and deletion takes the key's subkeys
      /// with it.
      /// </summary>
      public bool DeleteKey([NotNull] string subkey, [NotNull] OnError onerror)
      {
        return myKeyBase.TryDeleteKeyCore(subkey, myKeyArchitectureFlag, onerror);
      }


      /// <summary>
      /// A missing subkey gives false without an onerror call; a failed value deletion gives false
      /// with one.
      /// </summary>
      public bool DeleteValue([NotNull] string subkey, [NotNull] string dataname, [NotNull] OnError onerror)
      {
        return myKeyBase.TryDeleteValueCore(subkey, dataname, myKeyArchitectureFlag, onerror);
      }


      /// <summary>
      /// Null covers a missing key or value, a value that is not a 4-byte REG_DWORD, and access
      /// errors; only the last two reach onerror.
      /// </summary>
      public uint? GetDwordValue([NotNull] string subkey, [NotNull] string dataname, [NotNull] OnError onerror)
      {
        return myKeyBase.TryGetDwordValueCore(subkey, dataname, myKeyArchitectureFlag, onerror);
      }


      public string GetStringValue([NotNull] string subkey, [NotNull] string dataname, [NotNull] OnError onerror)
      {
        return RegistryEx.TryGetStringValueCore(myKeyBase, subkey, dataname, myKeyArchitectureFlag, onerror);
      }


      /// <summary>
      /// Missing keys on the path are created first, and an existing value of the same name is
      /// overwritten.
      /// </summary>
      public bool SetDwordValue([NotNull] string subkey, [NotNull] string dataname, uint datavalue, [NotNull] OnError onerror)
      {
        return myKeyBase.TrySetDwordValueCore(subkey, dataname, datavalue, myKeyArchitectureFlag, onerror);
      }


      /// <summary>
      /// Stores datavalue as REG_SZ, creating the subkey first if it is missing.
      /// </summary>
      public bool SetStringValue([NotNull] string subkey, [NotNull] string dataname, [NotNull] string datavalue, [NotNull] OnError onerror)
      {
        return myKeyBase.TrySetStringValueCore(subkey, dataname, datavalue, myKeyArchitectureFlag, onerror);
      }


      private readonly RegistryKey myKeyBase;
      /// <summary>
      /// Only selects the registry view; KEY_READ or KEY_WRITE is added per call by the Core
      /// methods.
      /// </summary>
      private readonly KeyAccessRights myKeyArchitectureFlag;
    }


    /// <summary>
    /// Unwise method! Provides access to the hive that the current thread is operating in. Open other hives at your own risk!
    /// </summary>
    public static RegistryHiveAccess InProcessSpecific([NotNull] this RegistryKey keyBase)
    {
      // With no WOW64 flag the OS picks the view: a 32-bit process on a 64-bit OS is redirected to
      // the 32-bit view, a 64-bit process sees the native one.
      return new RegistryHiveAccess(keyBase, KeyAccessRights.Nothing /* no 32/64 overrides */);
    }


    /// <summary> Provides access to the Registry hive native to the OS (the 64-bit hive on 64-bit OSes). </summary>
    public static RegistryHiveAccess InSystemNative([NotNull] this RegistryKey keyBase)
    {
      // A 32-bit process using Registry.LocalMachine.InSystemNative() therefore reads and writes
      // the 64-bit view instead of Wow6432Node.
      return new RegistryHiveAccess(keyBase, KEY_Native);
    }


    /// <summary> Provides access to the Win32 Registry hive (stored in \HKLM\SOFTWARE\Wow6432Node on 64-bit OSes). </summary>
    public static RegistryHiveAccess InWin32([NotNull] this RegistryKey keyBase)
    {
      return new RegistryHiveAccess(keyBase, KEY_32);
    }


    /// <summary>
    /// Used only to name the root in error messages; null gives "&lt;NULL&gt;" and any
    /// non-predefined handle gives "&lt;UNKNOWN&gt;".
    /// </summary>
    [NotNull]
    private static unsafe string GetHiveName(void* hkeyRoot)
    {
      if (hkeyRoot == null)
        return "<NULL>";

      if (hkeyRoot == HKEY.HKEY_CLASSES_ROOT)
        return "HKEY_CLASSES_ROOT";
      if (hkeyRoot == HKEY.HKEY_CURRENT_CONFIG)
        return "HKEY_CURRENT_CONFIG";
      if (hkeyRoot == HKEY.HKEY_CURRENT_USER)
        return "HKEY_CURRENT_USER";
      if (hkeyRoot == HKEY.HKEY_DYN_DATA)
        return "HKEY_DYN_DATA";
      if (hkeyRoot == HKEY.HKEY_LOCAL_MACHINE)
        return "HKEY_LOCAL_MACHINE";
      if (hkeyRoot == HKEY.HKEY_PERFORMANCE_DATA)
        return "HKEY_PERFORMANCE_DATA";
      if (hkeyRoot == HKEY.HKEY_PERFORMANCE_NLSTEXT)
        return "HKEY_PERFORMANCE_NLSTEXT";
      if (hkeyRoot == HKEY.HKEY_PERFORMANCE_TEXT)
        return "HKEY_PERFORMANCE_TEXT";
      if (hkeyRoot == HKEY.HKEY_USERS)
        return "HKEY_USERS";

      return "<UNKNOWN>";
    }


    /// <summary>
    /// Evaluated once in the static initializer: the 64-bit view flag is used only on OS version
    /// 5.1 or later, otherwise no flag is added and the default view applies.
    /// </summary>
    private static readonly KeyAccessRights KEY_Native = Environment.OSVersion.Version >= new Version(5, 1, 0, 0) ? KeyAccessRights.KEY_WOW64_64KEY : KeyAccessRights.Nothing;
    /// <summary>
    /// Same version test, so on older OS versions InWin32 behaves like InProcessSpecific.
    /// </summary>
    private static readonly KeyAccessRights KEY_32     = Environment.OSVersion.Version >= new Version(5, 1, 0, 0) ? KeyAccessRights.KEY_WOW64_32KEY : KeyAccessRights.Nothing;


    #region Reg Keys

    /// <summary>
    /// Opens or creates the subkey with write access and closes it straight away.
    /// </summary>
    private static unsafe bool TryCreateKeyCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      #region Param checks

      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      #endregion

      // GetRootHKey has already reported an unsupported base key to onerror, so returning false
      // here adds no second report.
      var hkeyRoot = GetRootHKey(keyBase, onerror);
      if (hkeyRoot == null)
        return false;

      void* phkResult;
      // Reserved zero, no class, non-volatile options, default security and no disposition output.
      var rc = (WinError) Advapi32Dll.RegCreateKeyExW
        (
          hkeyRoot, 
          subkey, 
          0, 
          null,
          0,
          (uint) KeyAccessRights.KEY_WRITE | (uint) keyArchitectureFlag,
          null,
          &phkResult, 
          null
        );

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for creation.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return false;
      }

      // A failed close is reported but the result stays true, because the key exists by then.
      if (Advapi32Dll.RegCloseKey(phkResult) != 0)
        onerror.Handle(
          new InvalidOperationException(
            "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hkeyRoot) + " hive after it was opened for deleting.", new Win32Exception()));

      return true;
    }


    /// <summary>
    /// Opens the subkey for writing, then deletes it recursively through the opened handle.
    /// </summary>
    private static unsafe bool TryDeleteKeyCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      #region Param checks

      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      #endregion

      var hkeyRoot = GetRootHKey(keyBase, onerror);
      if (hkeyRoot == null)
        return false;

      void* hkResult;
      var rc = (WinError) Advapi32Dll.RegOpenKeyExW(hkeyRoot, subkey, 0, (uint) KeyAccessRights.KEY_WRITE | (uint) keyArchitectureFlag, &hkResult);

      // Deleting the same key twice therefore returns true both times, and onerror is not called.
      if (rc == WinError.ERROR_FILE_NOT_FOUND)
        // if the root already doesn't exist, we're done
        return true;

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for deleting.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return false;
      }

      // The finally closes hkResult on every path after a successful open, including when
      // onerror.Handle throws.
      try
      {
        // Any code other than success is wrapped in a Win32Exception and passed to onerror.
        rc = (WinError) ShlwapiDll.SHDeleteKeyW(hkResult, "");
        if (rc == WinError.ERROR_SUCCESS)
          return true;

        onerror.Handle(new InvalidOperationException(string.Format("Error deleting the {0} Registry key in {1} hive.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return false;
      }
      finally
      {
        // A close failure is reported, but it cannot change the value already returned from the
        // try block.
        if (Advapi32Dll.RegCloseKey(hkResult) != 0)
          onerror.Handle(
            new InvalidOperationException(
              "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hkeyRoot) + " hive after it was opened for deleting.", new Win32Exception()));
      }
    }
    #endregion


    #region Reg Values
    /// <summary>
    /// Unlike key deletion, a missing subkey yields false here. A missing value reaches the generic
    /// error branch below, so it is reported through onerror.
    /// </summary>
    private static unsafe bool TryDeleteValueCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, [NotNull] string dataname, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (dataname == null)
        throw new ArgumentNullException("dataname");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      var hive = GetRootHKey(keyBase, onerror);
      if (hive == null)
        return false;

      void* phkResult;
      // Opens only and never creates, so deleting a value never adds keys.
      var rc = (WinError) Advapi32Dll.RegOpenKeyExW(hive, subkey, 0, (uint) KeyAccessRights.KEY_WRITE | (uint) keyArchitectureFlag, &phkResult);

      if (rc == WinError.ERROR_FILE_NOT_FOUND)
        // if the key already doesn't exist, the value can't either
        return false;

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for deleting.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hive)), new Win32Exception((int) rc)));
        return false;
      }

      try
      {
        rc = (WinError) Advapi32Dll.RegDeleteValueW(phkResult, dataname);
        if (rc == WinError.ERROR_SUCCESS)
          return true;

        onerror.Handle(new InvalidOperationException(string.Format("Error deleting the {2} value of {0} Registry key in {1} hive.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hive), StringUtil.QuoteIfNeeded(dataname)), new Win32Exception((int) rc)));
        return false;
      }
      finally
      {
        if (Advapi32Dll.RegCloseKey(phkResult) != 0)
          onerror.Handle(
            new InvalidOperationException(
              "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hive) + " hive after it was opened for deleting.", new Win32Exception()));
      }
    }


    /// <summary>
    /// Reads into a 4-byte local, so data of any other size or type is rejected rather than
    /// truncated.
    /// </summary>
    private static unsafe uint? TryGetDwordValueCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, [NotNull] string dataname, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (dataname == null)
        throw new ArgumentNullException("dataname");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      var hkeyRoot = GetRootHKey(keyBase, onerror);
      if (hkeyRoot == null)
        return null;

      void* phkResult;
      var rc = (WinError) Advapi32Dll.RegOpenKeyExW(hkeyRoot, subkey, 0, (uint) KeyAccessRights.KEY_READ | (uint) keyArchitectureFlag, &phkResult);

      if (rc == WinError.ERROR_FILE_NOT_FOUND)
        // if the key already doesn't exist, the value can't either
        return null;

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for reading.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return null;
      }

      try
      {
        // size starts at 4, so larger data makes RegQueryValueExW return ERROR_MORE_DATA instead
        // of writing past result.
        uint type, result = 0, size = sizeof(uint);
        rc = (WinError) Advapi32Dll.RegQueryValueExW(phkResult, dataname, null, &type, (byte*) &result, &size);

        if (rc == WinError.ERROR_FILE_NOT_FOUND)
          // if the value already doesn't exist, it's easy
          return null;

        // The type is filled in for both codes, so it is checked first; a REG_SZ "abc" needs 8
        // bytes and returns ERROR_MORE_DATA, yet it is reported as a wrong type rather than a
        // wrong size.
        if (rc == WinError.ERROR_MORE_DATA || rc == WinError.ERROR_SUCCESS)
        {
          if (type != (uint) RegValueType.REG_DWORD)
          {
            onerror.Handle(new InvalidOperationException(string.Format("Error reading the {2} value of {0} Registry key in {1} hive as a DWORD. The data value is of an unexpected type {3}.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname), ((RegValueType) type))));
            return null;
          }
        }

        // Reached only when the stored type is REG_DWORD but its data is longer than 4 bytes.
        if (rc == WinError.ERROR_MORE_DATA)
        {
          onerror.Handle(new InvalidOperationException(string.Format("Error reading the {2} value of {0} Registry key in {1} hive. The data value is not of the expected DWORD size.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname))));
          return null;
        }

        // Any other code, such as access denied, is wrapped in a Win32Exception.
        if (rc != WinError.ERROR_SUCCESS)
        {
          onerror.Handle(new InvalidOperationException(string.Format("Error reading the {2} value of {0} Registry key in {1} hive.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname)), new Win32Exception((int) rc)));
          return null;
        }

        // Only success with type REG_DWORD reaches this line.
        return result;
      }
      finally
      {
        if (Advapi32Dll.RegCloseKey(phkResult) != 0)
          onerror.Handle(
            new InvalidOperationException(
              "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hkeyRoot) + " hive after it was opened for reading.", new Win32Exception()));
      }
    }


    /// <summary>
    /// Creates any missing keys on the path, then writes the four bytes of datavalue.
    /// </summary>
    private static unsafe bool TrySetDwordValueCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, [NotNull] string dataname, uint datavalue, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (dataname == null)
        throw new ArgumentNullException("dataname");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      var hkeyRoot = GetRootHKey(keyBase, onerror);
      if (hkeyRoot == null)
        return false;

      void* phkResult;
      var rc = (WinError) Advapi32Dll.RegCreateKeyExW(hkeyRoot, subkey, 0, null, 0, (uint) KeyAccessRights.KEY_WRITE | (uint) keyArchitectureFlag, null, &phkResult, null);

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for writing.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return false;
      }

      try
      {
        // The parameter is a stack local and cannot move, so its address needs no pinning; 4 is
        // the size of a uint.
        rc = (WinError) Advapi32Dll.RegSetValueExW(phkResult, dataname, 0, (uint) RegValueType.REG_DWORD, ((byte*) &datavalue), 4);
        if (rc == WinError.ERROR_SUCCESS)
          return true;

        onerror.Handle(new InvalidOperationException(string.Format("Error writing the {2} value of {0} Registry key in {1} hive.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname)), new Win32Exception((int) rc)));
        return false;
      }
      finally
      {
        if (Advapi32Dll.RegCloseKey(phkResult) != 0)
          onerror.Handle(
            new InvalidOperationException(
              "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hkeyRoot) + " hive after it was opened for writing.", new Win32Exception()));
      }
    }


    /// <summary>
    /// Creates any missing keys on the path, then stores datavalue as REG_SZ.
    /// </summary>
    private static unsafe bool TrySetStringValueCore([NotNull] this RegistryKey keyBase, [NotNull] string subkey, [NotNull] string dataname, [NotNull] string datavalue, KeyAccessRights keyArchitectureFlag, [NotNull] OnError onerror)
    {
      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (subkey == null)
        throw new ArgumentNullException("subkey");
      if (dataname == null)
        throw new ArgumentNullException("dataname");
      if (datavalue == null)
        throw new ArgumentNullException("datavalue");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      void* hkeyRoot = GetRootHKey(keyBase, onerror);
      if (hkeyRoot == null)
        return false;

      void* phkResult;
      var rc = (WinError) Advapi32Dll.RegCreateKeyExW(hkeyRoot, subkey, 0, null, 0, (uint) KeyAccessRights.KEY_WRITE | (uint) keyArchitectureFlag, null, &phkResult, null);

      if (rc != WinError.ERROR_SUCCESS)
      {
        onerror.Handle(new InvalidOperationException(string.Format("Could not open the {0} Registry key in {1} hive for writing.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot)), new Win32Exception((int) rc)));
        return false;
      }

      try
      {
        // fixed pins the string for the native call; C# guarantees a terminating null after its
        // last character.
        fixed (char* sz = datavalue)
        {
          // The byte count includes that null: "abc" gives (3 + 1) * 2 = 8 bytes, and an empty
          // string writes 2 bytes.
          rc = (WinError) Advapi32Dll.RegSetValueExW(phkResult, dataname, 0, (uint) RegValueType.REG_SZ, (byte*) sz, (uint) ((datavalue.Length + 1) * sizeof(char)));
        }
        if (rc == WinError.ERROR_SUCCESS)
          return true;

        onerror.Handle(new InvalidOperationException(string.Format("Error writing the {2} value of {0} Registry key in {1} hive.", StringUtil.QuoteIfNeeded(subkey), GetHiveName(hkeyRoot), StringUtil.QuoteIfNeeded(dataname)), new Win32Exception((int) rc)));
        return false;
      }
      finally
      {
        if (Advapi32Dll.RegCloseKey(phkResult) != 0)
          onerror.Handle(
            new InvalidOperationException(
              "Could not close the " + StringUtil.QuoteIfNeeded(subkey) + " Registry key in " + GetHiveName(hkeyRoot) + " hive after it was opened for writing.", new Win32Exception()));
      }
    }
    #endregion

    /// <summary>
    /// Compares by reference with the static Registry roots, so a key from OpenSubKey, even
    /// HKLM\SOFTWARE, is rejected through onerror and yields null.
    /// </summary>
    private static unsafe void* GetRootHKey([NotNull] RegistryKey keyBase, [NotNull] OnError onerror)
    {
      if (keyBase == null)
        throw new ArgumentNullException("keyBase");
      if (onerror == null)
        throw new ArgumentNullException("onerror");

      if (ReferenceEquals(keyBase, Registry.CurrentUser))
        return HKEY.HKEY_CURRENT_USER;
      if (ReferenceEquals(keyBase, Registry.LocalMachine))
        return HKEY.HKEY_LOCAL_MACHINE;
      if (ReferenceEquals(keyBase, Registry.ClassesRoot))
        return HKEY.HKEY_CLASSES_ROOT;
      if (ReferenceEquals(keyBase, Registry.CurrentConfig))
        return HKEY.HKEY_CURRENT_CONFIG;
      if (ReferenceEquals(keyBase, Registry.Users))
        return HKEY.HKEY_USERS;

      // These two roots are refused with their own message instead of the generic one below.
      if (ReferenceEquals(keyBase, Registry.DynData) || ReferenceEquals(keyBase, Registry.PerformanceData))
      {
        onerror.Handle(new InvalidOperationException("Registry::DynData and Registry::PerformanceData root Registry keys are not supported because of their dynamic nature."));
        return null;
      }

      onerror.Handle(new InvalidOperationException(string.Format("The base key parameter must be one of the root base keys in the Microsoft.Win32.Registry class. The {0} key is not valid.", keyBase.Name.QuoteIfNeeded())));
      return null;
    }
  }
}
