/*
 * Keeps settings in memory as strings keyed by name. The typed setters format their value and
 * store it through SetString. The typed getters parse the stored text back and return the caller's
 * default when the name is absent or the text does not parse. Storing a null string removes the
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// Settings kept in memory by name, as strings; a value never set reads as the default given.
  /// </summary>
  public class SettingsTable : ISettingsTable
  {
    private readonly Dictionary<string, string> myValues = new Dictionary<string, string>();
    private readonly HashSet<string> myEncrypted = new HashSet<string>();

    /// <summary>The names of the settings that have a value.</summary>
    public ICollection<string> Names
    {
      // This is the dictionary's live key collection, so it reflects later sets and removals.
      get { return myValues.Keys; }
    }

    public bool GetBoolean(string settingName)
    {
      return GetBoolean(settingName, false);
    }

    public bool GetBoolean(string settingName, bool defaultVal)
    {
      bool val;
      string text;
      // A missing name and text that bool.TryParse rejects (anything but "true" or "false" in any
      // case) both give defaultVal.
      return myValues.TryGetValue(settingName, out text) && bool.TryParse(text, out val) ? val : defaultVal;
    }

    public int GetInteger(string settingName)
    {
      return GetInteger(settingName, 0);
    }

    public int GetInteger(string settingName, int defaultVal)
    {
      int val;
      string text;
      // The text is parsed with the invariant culture, matching SetInteger, so "-1234" reads back
      // as -1234 under any locale; out-of-range text gives defaultVal.
      return myValues.TryGetValue(settingName, out text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out val) ? val : defaultVal;
    }

    public string GetString(string settingName)
    {
      return GetString(settingName, null);
    }

    public string GetString(string settingName, string defaultVal)
    {
      string text;
      return myValues.TryGetValue(settingName, out text) ? text : defaultVal;
    }

    public void SetBoolean(string settingName, bool val)
    {
      SetString(settingName, val.ToString());
    }

    public void SetInteger(string settingName, int val)
    {
      SetString(settingName, val.ToString(CultureInfo.InvariantCulture));
    }

    public void SetString(string settingName, string val)
    {
      if (settingName == null) throw new ArgumentNullException("settingName");
      // A null value removes the name, so later getters return their default for it.
      if (val == null)
        myValues.Remove(settingName);
      else
        myValues[settingName] = val;
    }

    public bool IsEncrypted(string settingName)
    {
      return myEncrypted.Contains(settingName);
    }
  }
}
