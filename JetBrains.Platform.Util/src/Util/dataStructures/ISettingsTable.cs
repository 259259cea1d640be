namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// Named settings of the three simple kinds; a value never set reads as the default given (or
  /// false, 0, null).
  /// </summary>
  public interface ISettingsTable
  {
    bool GetBoolean(string settingName);
    bool GetBoolean(string settingName, bool defaultVal);
    int GetInteger(string settingName);
    int GetInteger(string settingName, int defaultVal);
    string GetString(string settingName);
    string GetString(string settingName, string defaultVal);
    void SetBoolean(string settingName, bool val);
    void SetInteger(string settingName, int val);
    void SetString(string settingName, string val);
    /// <summary>Whether the setting is kept encrypted in its store.</summary>
    bool IsEncrypted(string settingName);
  }
}
