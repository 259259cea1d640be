/*
 * Stores a product's trial state (trial start, whether feedback was requested, and the most recent
 * expiration notice) as one encrypted string in the registry, and reads it back. GetFreeTrialInfo
 * reads the value from the current-user hive, falls back to the local-machine hive, and hands the
 * text to CreateInfo. CreateInfo decrypts it, splits it on the separator and parses the three
 * fields. SetFreeTrialInfo writes the output of GetRegistryString to the current-user hive only.
 * Any malformed part makes the read return null instead of throwing.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Interop;
using Microsoft.Win32;

namespace JetBrains.UI.Application
{
  /// <summary>
  /// Contains information about free evaluation.
  /// </summary>
  /// <remarks>
  /// This structure will be serialized into the following registry value:
  /// HKCU\Software\Microsoft\Windows\CurrentVersion\Ext\Settings\{9656C84C-E0B4-4454-996D-977EABDF9E86}\{PRODUCT_GUID}
  /// And if it is not found then the encrypted data will looked up in this registry value:
  /// HKLM\Software\Microsoft\Windows\CurrentVersion\Ext\Settings\{9656C84C-E0B4-4454-996D-977EABDF9E86}\{PRODUCT_GUID}
  /// </remarks>
  public class FreeEvaluationInfo
  {
    /// <summary>
    /// Joins the three fields. Invariant date text and "True"/"False" never contain this character,
    /// so a well-formed value splits into exactly three parts.
    /// </summary>
    private const char SEPARATOR = '@';

    public readonly static DateTime INSTALLER_TIME = new DateTime(1703, 5, 29);
    public readonly static string ROOT_GUID = @"{9656c84c-e0b4-4454-996d-977eabdf9e86}";
    public readonly static string ROOT_KEY = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\" + ROOT_GUID;

    public DateTime TrialStart;
    public bool IsFeedbackRequested;
    public DateTime RecentExipartionNotification;

    public bool IsNotStarted
    {
      // The sentinel marks a trial that has not begun. It has no time-of-day part, so it survives
      // the seconds-precision text round trip and still compares equal after a read.
      get { return TrialStart == INSTALLER_TIME; }
    }

    #region constructors

    private FreeEvaluationInfo(DateTime trialStart, bool isFeedbackRequested, DateTime recentExipartionNotification)
    {
      TrialStart = trialStart;
      IsFeedbackRequested = isFeedbackRequested;
      RecentExipartionNotification = recentExipartionNotification;
    }

    /// <summary>
    /// Create instance of <see cref="FreeEvaluationInfo"/> from <see cref="string"/> in the following format:
    /// DateTime + SEPARATOR + boolean + SEPARATOR + DateTime and encrypted.
    /// </summary>
    [CanBeNull]
    public static FreeEvaluationInfo CreateInfo([CanBeNull] string registryValue)
    {
      if (registryValue == null)
        return null;
      string data = EncryptionUtil.Decrypt(registryValue);
      string[] strings = data.Split(SEPARATOR);
      // Any other part count, from a corrupted or foreign value, yields null rather than an
      // exception.
      if (strings.Length != 3)
        return null;

      DateTime trialStart;
      // Uses the invariant culture, as GetRegistryString does when writing, so the value reads
      // back under any user locale.
      if (!DateTime.TryParse(strings[0], DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out trialStart))
        return null;
      bool isFeedbackRequested;
      if (!bool.TryParse(strings[1], out isFeedbackRequested))
        return null;
      DateTime recentExipartionNotification;
      if (!DateTime.TryParse(strings[2], DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out recentExipartionNotification))
        return null;

      return new FreeEvaluationInfo(trialStart, isFeedbackRequested, recentExipartionNotification);
    }

    #endregion constructors

    protected string GetRegistryString()
    {
      // Writes the fields in the order CreateInfo expects: start, flag, notification. The
      // invariant date text keeps whole seconds only.
      string str = string.Format("{0}{3}{1}{3}{2}", TrialStart.ToString(DateTimeFormatInfo.InvariantInfo), IsFeedbackRequested, RecentExipartionNotification.ToString(DateTimeFormatInfo.InvariantInfo), SEPARATOR);
      return EncryptionUtil.Encrypt(str);
    }

    [CanBeNull]
    public static FreeEvaluationInfo GetFreeTrialInfo(string productGuid, string rootKeyName)
    {
      var rootCUKey = RegistryEx.InWin32(Registry.CurrentUser);
      var data = rootCUKey.GetStringValue(rootKeyName, productGuid, OnError.Ignore);
      // The machine-wide value is consulted only when the current-user lookup returns null.
      if (data == null)
      {
        var rootLMKey = RegistryEx.InWin32(Registry.LocalMachine);
        data = rootLMKey.GetStringValue(rootKeyName, productGuid, OnError.Ignore);
      }
      return CreateInfo(data);
    }

    public static void SetFreeTrialInfo(string productGuid, FreeEvaluationInfo info, string rootKeyName)
    {
      var rootCUKey = RegistryEx.InWin32(Registry.CurrentUser);
      // Writes only to the current user, so on the next read this value takes precedence over any
      // machine-wide one.
      rootCUKey.SetStringValue(rootKeyName, productGuid, info.GetRegistryString(), OnError.LogExceptionSilently);
    }
  }
}
