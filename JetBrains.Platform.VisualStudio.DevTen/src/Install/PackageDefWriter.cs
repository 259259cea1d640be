/*
 * Converts the registry entries of installation data into pkgdef text. CollectEntries keeps values
 * and keys in the LocalMachine or Neutral hive under the VS registry root and groups them by
 * hive-relative key; everything else is returned as ignored data. SubstituteMacros prefixes each
 * key with $RootKey$ and replaces installation macros with pkgdef macros or caller overrides.
 * FormatForReg turns keys into bracketed headers and names and values into reg-style text.
 * WriteReg emits the sections sorted. The steps must run in this order, because the hive test
 * needs the raw key paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;


namespace JetBrains.VsIntegration.DevTen.Install
{
  public static class PackageDefWriter
  {
    public static readonly PropertyId<bool> IsPackageDefFile = new PropertyId<bool>("IsPackageDefFile");

    /// <summary>
    /// The member names double as pkgdef tokens, e.g. System becomes "$System$". Only System,
    /// PackageFolder and RootKey are used in this class.
    /// </summary>
    public enum PkgDefMacros
    {
      AppDataLocalFolder,
      AppName,
      BaseInstallDir,
      CommonFiles,
      HivelessRootKey,
      MyDocuments,
      PackageFolder,
      ProgramFiles,
      RootFolder,
      RootKey,
      ShellFolder,
      System,
      WinDir
    }


    public static void Install([NotNull] Installer installer, [NotNull] TextWriter writer)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");

      // A version-neutral context has no single VS registry root, so the hive cannot be
      // determined.
      if (installer.IsVsVersionNeutral)
        throw new InvalidOperationException(string.Format("The installation context should be specific to some VS version."));

      Install(installer.GetInstallationData(), installer.VsVersion, installer.VsRootSuffix, writer);
    }


    /// <summary>
    /// Writes the registry keys/values of <paramref name="data"/> that fall within the VS hive as a PackageDef,
    /// and returns the registry keys/values that were not written.
    /// </summary>
    [NotNull]
    public static InstallationData Install(
      [NotNull] InstallationData data, [NotNull] Version vsVersion, [NotNull] string sVsRootSuffix,
      [NotNull] TextWriter writer, [CanBeNull] Dictionary<InstallationMacroName, string> macrosOverride = null)
    {
      if (data == null)
        throw new ArgumentNullException("data");
      if (vsVersion == null)
        throw new ArgumentNullException("vsVersion");
      if (sVsRootSuffix == null)
        throw new ArgumentNullException("sVsRootSuffix");
      if (writer == null)
        throw new ArgumentNullException("writer");

      // Maps each hive-relative key to its value names and converted values (byte[], uint or
      // string).
      var entries = new Dictionary<string, Dictionary<string, object>>();
      var dataRegistryIgnored = CollectEntries(data, vsVersion, sVsRootSuffix, entries);

      var entriesSubst = SubstituteMacros(entries, CreatePkgDefMacros(macrosOverride));

      var mapReg = FormatForReg(entriesSubst);

      WriteReg(mapReg, writer);

      return dataRegistryIgnored;
    }


    [NotNull]
    static InstallationData CollectEntries(
      [NotNull] InstallationData data, [NotNull] Version vsVersion, [NotNull] string sVsRootSuffix,
      [NotNull] IDictionary<string, Dictionary<string, object>> mapEntries)
    {
      // The version is reduced to major.minor and the root suffix is appended. For example,
      // 10.0.30319 with suffix "Exp" looks up "10.0Exp".
      string sVsRegistryPathRoot = VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(vsVersion.ToString(2) + sVsRootSuffix);
      // Drops the hive root and the backslash after it, so only the key relative to the hive
      // remains. A key equal to the root itself maps to the empty key.
      Func<string, string> FRegToPkgDefKey = s => s.Substring(Math.Min(s.Length, sVsRegistryPathRoot.Length + 1));

      var iCountCollectedRegKeys = 0;
      var iCountCollectedRegValues = 0;

      var dataRegistryIgnored = new InstallationData();

      // DWord text goes through uint.Parse, so a non-numeric, negative or oversized value throws.
      // Any type other than Binary, DWord or String also throws.
      Func<InstalledRegistryValue, object> FConvertXmlValueToSystemObject = delegate(InstalledRegistryValue valuexml)
      {
        switch (valuexml.Type)
        {
          case InstalledRegistryValueType.Binary: return valuexml.ValueBinary;
          case InstalledRegistryValueType.DWord: return uint.Parse(valuexml.Value);
          case InstalledRegistryValueType.String: return valuexml.Value;
          default: throw new InvalidOperationException(string.Format("Unexpected Registry data value type {0}.", valuexml.Type));
        }
      };

      // Values are collected before keys so that the key loop can skip keys that values have
      // already created.
      foreach (InstalledRegistryValue v in data.Registry.Values)
      {
        v.AssertValid();

        if (!IsIncludedInVsHive(v, sVsRegistryPathRoot))
        {
          dataRegistryIgnored.Registry.Values.Add(v);
          continue;
        }

        ++iCountCollectedRegValues;
        string sSubkeyPkgDef = FRegToPkgDefKey(v.Key);
        Dictionary<string, object> entriesKey = mapEntries.GetOrCreateValue(sSubkeyPkgDef, () => new Dictionary<string, object>());
        // A repeated name under the same pkgdef key is an error rather than an overwrite. Names
        // are compared case-sensitively by the dictionary.
        if (entriesKey.ContainsKey(v.Name))
          throw new InvalidOperationException(string.Format("Cannot add a Registry data entry with name {0} and value {1} to the key {2} because it already contains the same data with the value {3}.", v.Name, v.Value, sSubkeyPkgDef, entriesKey[v.Name]));
        entriesKey.Add(v.Name, FConvertXmlValueToSystemObject(v));

        Logger.LogMessage(LoggingLevel.NORMAL, "Collected Registry Value {0} = {1}.", StringUtil.QuoteIfNeeded(sSubkeyPkgDef + "\\@" + v.Name), StringUtil.QuoteIfNeeded(v.Value));
      }
      foreach (InstalledRegistryKey k in data.Registry.Keys)
      {
        k.AssertValid();

        if (!IsIncludedInVsHive(k, sVsRegistryPathRoot))
        {
          dataRegistryIgnored.Registry.Keys.Add(k);
          continue;
        }

        ++iCountCollectedRegKeys;
        string sKeyBareNamePkgDef = FRegToPkgDefKey(k.Key);
        // An existing entry already produces the key's section. Otherwise an empty value map is
        // added, so the key is still emitted as a header with no values.
        if (mapEntries.ContainsKey(sKeyBareNamePkgDef))
          Logger.LogMessage(LoggingLevel.NORMAL, "Registry Key {0} skipped because it has already been collected with some Registry Value.", StringUtil.QuoteIfNeeded(sKeyBareNamePkgDef));
        else
        {
          mapEntries.Add(sKeyBareNamePkgDef, new Dictionary<string, object>());
          Logger.LogMessage(LoggingLevel.NORMAL, "Collected Registry Key {0} with no Registry Values.", StringUtil.QuoteIfNeeded(sKeyBareNamePkgDef));
        }
      }

      Logger.LogMessage("PackageDef collected {0} Registry keys and {1} Registry values.", iCountCollectedRegKeys, iCountCollectedRegValues);
      Logger.LogMessage("PackageDef ignored {0} Registry keys and {1} Registry values because they do not fall within the Visual Studio {2} Registry hive.",
        dataRegistryIgnored.Registry.Keys.Count, dataRegistryIgnored.Registry.Values.Count, vsVersion.ToString(2));

      return dataRegistryIgnored;
    }


    [NotNull]
    static IDictionary<string, string> CreatePkgDefMacros([CanBeNull] Dictionary<InstallationMacroName, string> macrosOverride)
    {
      var mapMacros = new Dictionary<string, string>();

      // string.Concat over the enum uses its name, giving e.g. "$PackageFolder$".
      Func<PkgDefMacros, string> FConvertBuiltinMacro = (macro => string.Concat('$', macro, '$'));
      // The defaults map FolderSystem to $System$ and BaseInstallDir to $PackageFolder$, keyed by
      // the InstallationMacroName name.
      mapMacros.Add(InstallationMacroName.FolderSystem.ToString(), FConvertBuiltinMacro(PkgDefMacros.System));
      mapMacros.Add(InstallationMacroName.BaseInstallDir.ToString(), FConvertBuiltinMacro(PkgDefMacros.PackageFolder));

      // Overrides replace defaults that have the same name and can add new macros.
      if (macrosOverride != null)
        foreach (var entry in macrosOverride)
          mapMacros[entry.Key.ToString()] = entry.Value;

      return mapMacros;
    }
 

    [NotNull]
    static Dictionary<string, Dictionary<string, string>> FormatForReg([NotNull] IDictionary<string, Dictionary<string, object>> mapEntriesSubst)
    {
      if (mapEntriesSubst == null)
        throw new ArgumentNullException("mapEntriesSubst");

      Func<string, string> FConvertFullKeyToPkgDefKey = (s => "[" + s + "]");
      // Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
      // not doubled again. For example, a"b\c becomes "a\"b\\c".
      Func<string, string> FEscapedQuoted = (s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
      // An empty name denotes the key's default value, which is written as @.
      Func<string, string> FFormatName = (s => StringUtil.IsEmpty(s) ? "@" : FEscapedQuoted(s));

      Func<object, string> FFormatValue = delegate(object value)
      {
        if (value is byte[])
          return InstalledRegistryValue.DumpBytesToPkgdefString((byte[])value);
        // For example, 255 becomes dword:000000FF.
        if (value is uint)
          return "dword:" + ((uint) value).ToString("X8");
        // Anything else, in practice strings, is written escaped and quoted.
        return FEscapedQuoted(value.ToString());
      };

      var mapReg = new Dictionary<string, Dictionary<string, string>>();
      foreach (var regkey in mapEntriesSubst)
      {
        mapReg.Add(FConvertFullKeyToPkgDefKey(regkey.Key), new Dictionary<string, string>());
        foreach (var regvalue in regkey.Value)
        {
          var pkgdefname = FFormatName(regvalue.Key);
          mapReg[FConvertFullKeyToPkgDefKey(regkey.Key)].Add(pkgdefname, FFormatValue(regvalue.Value));
        }
      }
      return mapReg;
    }


    static bool IsIncludedInVsHive(InstalledRegistryItemBase keyxml, string sVsRegistryPathRoot)
    {
      // Only the LocalMachine and Neutral hives can map into the pkgdef.
      if (keyxml.Hive != InstalledRegistryHive.LocalMachine && keyxml.Hive != InstalledRegistryHive.Neutral)
      {
        Logger.LogMessage(LoggingLevel.NORMAL, "Registry Key {0} was ignored because it does not belong to the Machine or Neutral Registry hive.", StringUtil.QuoteIfNeeded(keyxml.Key));
        return false;
      }

      // The prefix test ignores case.
      if (!keyxml.Key.StartsWith(sVsRegistryPathRoot, StringComparison.InvariantCultureIgnoreCase))
      {
        Logger.LogMessage(LoggingLevel.NORMAL, "Registry Key {0} was ignored because it does not belong to the Visual Studio part of the Registry, {1}.", StringUtil.QuoteIfNeeded(keyxml.Key), sVsRegistryPathRoot);
        return false;
      }

      return true;
    }


    [NotNull]
    static Dictionary<string, Dictionary<string, object>> SubstituteMacros(
      [NotNull] Dictionary<string, Dictionary<string, object>> entries, [NotNull] IDictionary<string, string> macros)
    {
      if (entries == null)
        throw new ArgumentNullException("entries");
      if (macros == null)
        throw new ArgumentNullException("macros");

      Func<string, string> FSubstMacros = (s => StringUtil.SubstituteMacros(macros, s));

      // Leading backslashes are trimmed so exactly one separator follows the token. For example,
      // "Packages\X" becomes "$RootKey$\Packages\X", and the empty key becomes "$RootKey$\".
      Func<string, string> FAddRootKey = key => "$" + PkgDefMacros.RootKey + "$\\" + key.TrimStart('\\');
      Func<string, string> FSubstMacrosForKey = (s => FSubstMacros(FAddRootKey(s)));

      Func<string, string> FSubstMacrosForName = FSubstMacros;
      // Only string values go through macro substitution; byte[] and uint values pass through
      // unchanged.
      Func<object, object> FSubstMacrosForValue = (o => (o is string) ? FSubstMacros((string)o) : o);

      var entriesSubst = new Dictionary<string, Dictionary<string, object>>();

      foreach (var entry in entries)
      {
        // If two keys become equal after substitution, Add throws.
        entriesSubst.Add(FSubstMacrosForKey(entry.Key), new Dictionary<string, object>());
        foreach (var regvalue in entry.Value)
          entriesSubst[FSubstMacrosForKey(entry.Key)].Add(FSubstMacrosForName(regvalue.Key), FSubstMacrosForValue(regvalue.Value));
      }

      return entriesSubst;
    }


    static void WriteReg([NotNull] Dictionary<string, Dictionary<string, string>> mapReg, [NotNull] TextWriter writer)
    {
      if (mapReg == null)
        throw new ArgumentNullException("mapReg");
      if (writer == null)
        throw new ArgumentNullException("writer");

      // Sections and values are sorted so the output does not depend on dictionary order. Each
      // section is preceded by a blank line.
      foreach (var regkeyPair in mapReg.OrderBy(pair => pair.Key))
      {
        writer.WriteLine();
        writer.WriteLine(regkeyPair.Key);
        foreach (var regvaluePair in regkeyPair.Value.OrderBy(pair => pair.Key))
          writer.WriteLine(regvaluePair.Key + "=" + regvaluePair.Value);
      }
    }
  }
}
