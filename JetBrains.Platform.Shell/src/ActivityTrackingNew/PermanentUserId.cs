namespace JetBrains.Application.ActivityTrackingNew
{
  using System;
  using Microsoft.Win32;
  using Util;
  using Util.Interop;

  /// <summary>
  /// Provides an operation with an identifier of installtion.
  /// </summary>
  [ShellComponent]
  public class PermanentUserId
  {
    private const string InstallationIdDataName = "InstallationId";

    /// <summary>
    /// Gets the unique identifier of user.
    /// </summary>
    /// <returns>A unique ID of user.</returns>
    public Guid GetUniqueUserId()
    {
      // Both sources are always read, so the registry is checked even when the file has an ID.
      Guid guid = GetGuidFromFile();
      Guid guidFromRegistry = GetGuidFromRegistry();

      // Guid.Empty means the ID is missing or unreadable, and the same happens for a corrupt file.
      if (guid == Guid.Empty)
      {
        // file missed
        if (guidFromRegistry == Guid.Empty)
        {
          // file and registry missed -- generate new guid and save it

          Guid newGuid = Guid.NewGuid();

          // Errors while saving are only logged, so the new ID is returned even if it could not be
          // stored, and a new one would be made on the next call.
          SaveGuidToFile(newGuid);
          SaveGuidToRegistry(newGuid);

          return newGuid;
        }

        // file missed and registry has guid -- save guid to file
        SaveGuidToFile(guidFromRegistry);
        return guidFromRegistry;
      }

      // file has guid -- check registry
      if (guidFromRegistry != guid)
      {
        // guids mismatch -- saving to registry by the priority of file
        SaveGuidToRegistry(guid);
      }

      return guid;
    }

    /// <summary>
    /// Gets the registry key identifier.
    /// </summary>
    /// <returns>The string representation of the registry key.</returns>
    private static string GetRegistryKeyId()
    {
      return string.Format(@"{0}\{1}\{2}", "Software", CompanyInfo.Name, CompanyInfo.PlatformProductRegistryKeyName);
    }

    /// <summary>
    /// Gets the registry hive access.
    /// </summary>
    /// <returns>An provider of <see cref="RegistryEx.RegistryHiveAccess"/>.</returns>
    private static RegistryEx.RegistryHiveAccess GetRegistryHiveAccess()
    {
      // The 32-bit view of HKEY_CURRENT_USER is used, so every process reads the same key whatever
      // its bitness.
      return RegistryEx.InWin32(Registry.CurrentUser);
    }

    /// <summary>
    /// Gets the Guid from the registry.
    /// </summary>
    /// <returns>A value of <see cref="Guid"/> read from the registry, otherwise <see cref="Guid.Empty"/>.</returns>
    private static Guid GetGuidFromRegistry()
    {
      var registryKeyId = GetRegistryKeyId();
      var registryHive = GetRegistryHiveAccess();

      var guid = Guid.Empty;
      var sId = registryHive.GetStringValue(registryKeyId, InstallationIdDataName, OnError.LogException);

      if (!StringUtil.IsEmpty(sId))
      {
        // A value that is not a GUID is logged and treated as missing, so it becomes Guid.Empty.
        guid = Logger.CatchSilent(() => new Guid(sId));
      }

      return guid;
    }

    /// <summary>
    /// Saves the Guid to the registry.
    /// </summary>
    /// <param name="guid">The guid <see cref="Guid"/>.</param>
    private static void SaveGuidToRegistry(Guid guid)
    {
      var registryKeyId = GetRegistryKeyId();
      var registryHive = GetRegistryHiveAccess();
      registryHive.SetStringValue(registryKeyId, InstallationIdDataName, guid.ToString(), OnError.LogException);
    }

    /// <summary>
    /// Gets the path to the Guid file.
    /// </summary>
    /// <returns>The file system path.</returns>
    private static FileSystemPath GetGuidFilePath()
    {
      // The file is kept under the user's roaming application data folder.
      return new FileSystemPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).Combine(@"JetBrains\PermanentUserId");
    }

    /// <summary>
    /// Gets the Guid from the file specified by <see cref="GetGuidFilePath"/>.
    /// </summary>
    /// <returns>A value of <see cref="Guid"/> read from the file, otherwise <see cref="Guid.Empty"/>.</returns>
    private static Guid GetGuidFromFile()
    {
      var guidPath = GetGuidFilePath();
      if (guidPath.ExistsFile)
      {
        try
        {
          // Whitespace around the text is trimmed, so a trailing newline does not make the ID
          // unreadable.
          string text = guidPath.ReadAllText().Trim();
          return new Guid(text);
        }
        catch (Exception e1)
        {
          Logger.LogExceptionSilently(e1);
        }
      }

      return Guid.Empty;
    }

    /// <summary>
    /// Saves the Guid to the file specified by <see cref="GetGuidFilePath"/>.
    /// </summary>
    /// <param name="guid">The guid <see cref="Guid"/>.</param>
    private static void SaveGuidToFile(Guid guid)
    {
      var guidPath = GetGuidFilePath();

      try
      {
        guidPath.WriteAllText(guid.ToString());
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }
    }
  }
}
