/*
 * Returns a per-user GUID kept in the current user's registry under a key built from fixed text
 * and two CompanyInfo values. The first call creates and stores a new GUID, and later calls read
 * it back. The result starts as Guid.Empty and stays so when no key can be opened or created.
 */
namespace JetBrains.Util
{
  using System;
  using JetBrains.Application;

  public class PermanentUserIdUtil
  {
    public static Guid GetUnuqueUserId()
    {
      string keyId = string.Format(@"{0}\{1}\{2}", "Software", CompanyInfo.Name, CompanyInfo.PlatformProductRegistryKeyName);
      var result = Guid.Empty;
      Logger.CatchSilent(
        delegate
          {
            // The key is opened writable because SetValue may follow; CreateSubKey covers the
            // first run, when the key does not exist yet.
            using (var getKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyId, true)
                                ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyId))
            {
              if (null == getKey)
                return;
              var id = getKey.GetValue("InstallationId") as string;
              if (id != null)
              {
                // new Guid throws FormatException if the stored string is not a GUID, leaving
                // result unassigned.
                result = new Guid(id);
              }
              else
              {
                result = Guid.NewGuid();
                getKey.SetValue("InstallationId", result.ToString(), Microsoft.Win32.RegistryValueKind.String);
              }
            }
          });
      return result;
    }
  }
}
