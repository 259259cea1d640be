/*
 * Holds settings in an in-memory SettingsTable that Load fills from the registry and Save writes
 * back; getters and setters touch only that table. Load reads the unsuffixed key, then the
 * suffixed one, so a name in both takes the suffixed value. Getters without a default ask the
 * defaults table for the fallback, and IsEncrypted is answered by the defaults table alone.
 */
using System;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// Settings stored as string values of one registry key. <see cref="Load"/> reads the key into
  /// memory and <see cref="Save"/> writes the values back. The key path may end with an
  /// environment suffix (e.g. a solution session): values the suffixed key lacks are read from the
  /// key without it. A value found in neither is read from the defaults table.
  /// </summary>
  public class RegistrySettingsTable : ISettingsTable
  {
    [NotNull] private readonly RegistryKey myRoot;
    [NotNull] private readonly string myKeyPath;
    [NotNull] private readonly string myEnvironmentSuffix;
    [NotNull] private readonly ISettingsTable myDefaults;
    [NotNull] private readonly SettingsTable myValues = new SettingsTable();

    public RegistrySettingsTable([NotNull] RegistryKey root, [NotNull] string keyPath, [CanBeNull] string environmentSuffix, [NotNull] ISettingsTable defaults)
    {
      if (root == null) throw new ArgumentNullException("root");
      if (keyPath == null) throw new ArgumentNullException("keyPath");
      if (defaults == null) throw new ArgumentNullException("defaults");
      myRoot = root;
      myKeyPath = keyPath;
      myEnvironmentSuffix = environmentSuffix ?? string.Empty;
      myDefaults = defaults;
    }

    public void Load()
    {
      // The base key is read first so that values of the suffixed key, read next, overwrite it:
      // with suffix ".s1" and path "Settings.s1", "Settings" loads before "Settings.s1". The
      // suffix must match the path's end exactly, by ordinal comparison.
      if (myEnvironmentSuffix.Length > 0 && myKeyPath.EndsWith(myEnvironmentSuffix, StringComparison.Ordinal))
        LoadKey(myKeyPath.Substring(0, myKeyPath.Length - myEnvironmentSuffix.Length));
      LoadKey(myKeyPath);
    }

    private void LoadKey(string keyPath)
    {
      // Opened read-only; a missing key is skipped and adds nothing.
      using (RegistryKey key = myRoot.OpenSubKey(keyPath, false))
      {
        if (key == null)
          return;
        foreach (string name in key.GetValueNames())
        {
          object value = key.GetValue(name);
          // Every value is kept as its ToString text, whatever its registry type.
          if (value != null)
            myValues.SetString(name, value.ToString());
        }
      }
    }

    public void Save()
    {
      // Every value in memory goes to the key path itself, including any read from the unsuffixed
      // key during Load; CreateSubKey opens the key or makes it.
      using (RegistryKey key = myRoot.CreateSubKey(myKeyPath))
      {
        if (key == null)
          throw new InvalidOperationException(string.Format("Cannot open registry key {0}", myKeyPath));
        foreach (string name in myValues.Names)
          key.SetValue(name, myValues.GetString(name));
      }
    }

    public bool GetBoolean(string settingName)
    {
      // The defaults table is asked for its value on each call, even when a loaded value is then
      // used.
      return GetBoolean(settingName, myDefaults.GetBoolean(settingName));
    }

    public bool GetBoolean(string settingName, bool defaultVal)
    {
      return myValues.GetBoolean(settingName, defaultVal);
    }

    public int GetInteger(string settingName)
    {
      return GetInteger(settingName, myDefaults.GetInteger(settingName));
    }

    public int GetInteger(string settingName, int defaultVal)
    {
      return myValues.GetInteger(settingName, defaultVal);
    }

    public string GetString(string settingName)
    {
      return GetString(settingName, myDefaults.GetString(settingName));
    }

    public string GetString(string settingName, string defaultVal)
    {
      return myValues.GetString(settingName, defaultVal);
    }

    public void SetBoolean(string settingName, bool val)
    {
      myValues.SetBoolean(settingName, val);
    }

    public void SetInteger(string settingName, int val)
    {
      myValues.SetInteger(settingName, val);
    }

    public void SetString(string settingName, string val)
    {
      myValues.SetString(settingName, val);
    }

    public bool IsEncrypted(string settingName)
    {
      return myDefaults.IsEncrypted(settingName);
    }
  }
}
