/*
 * Maps English Visual Studio command-name fragments to the strings used in the running UI
 * language, and converts text in either direction with that map. The constructor reads an embedded
 * XML table of numeric IDs and English strings and asks the shell to load each ID from one
 * package's string resources. It then tries to read a localized name for the XAML designer scope
 * from satellite resource assemblies. The map is filled only at construction, and LocalizeString
 * and GlobalizeString only read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text;
using System.Xml;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.src.ActionManagement;
using Microsoft.VisualStudio;
using JetBrains.Util.dataStructures;
using JetBrains.Metadata.Utils;
using System.Globalization;

namespace JetBrains.VsIntegration.ActionManagement {
  [ShellComponent]
  public class VsLocalizer {
    public const string XamlUIDesignerScope = "XAML UI Designer";

    /// <summary>
    /// Keyed by English text, and each value is a non-empty translation that differs from its key.
    /// When two IDs share the same English text, the first translation seen is kept.
    /// </summary>
    private readonly Dictionary<string, string> myEnglishToLocalizedStringMap = new Dictionary<string, string>();

    public VsLocalizer([NotNull] DTE dte, [NotNull] IVsShell vsShell, [NotNull] IVsEnvironmentInformation vsEnvironmentInformation) {
      var strings = LoadEnglishStringTable();

      Logger.LogMessage("Localization for localeId {0}", dte.LocaleID);
      Guid package = new Guid("DA9FB551-C724-11d0-AE1F-00A0C90FFFC3");
      Microsoft.VisualStudio.Shell.Interop.IVsShell shellService = vsShell.RawNotNull;
      foreach(var stringInfo in strings) {
        uint id = stringInfo.First;
        string name = stringInfo.Second;
        string localized;
        // Only an S_OK result can reach the map. The continue at the end of this branch keeps
        // successful loads away from the failure log below.
        if (shellService.LoadPackageString(ref package, id, out localized) == VSConstants.S_OK) {
          if (string.IsNullOrEmpty(localized)) {
            Logger.LogMessage("Empty string for item {0}: {1}", id, name);
          }
          else {
            Logger.LogMessage("Localization '{0}' -> '{1}'", name, localized);
            if (localized != name)
              if (!myEnglishToLocalizedStringMap.ContainsKey(name))
                myEnglishToLocalizedStringMap.Add(name, localized);
          }
          continue;
        }
        Logger.LogMessage("Failed to load item {0}: {1}", id, name);
      }
      string xamlUIDesignerLocalizedName = FetchXamlUIDesignerLocalizedName(dte.LocaleID, vsEnvironmentInformation);
      if (!string.IsNullOrEmpty(xamlUIDesignerLocalizedName)) {
        myEnglishToLocalizedStringMap.Add(XamlUIDesignerScope, xamlUIDesignerLocalizedName);
        Logger.LogMessage("Localization '{0}' -> '{1}'", XamlUIDesignerScope, xamlUIDesignerLocalizedName);
      }
    }

    /// <summary>
    /// Tries the neutral language first and then the specific culture, and returns the first
    /// non-empty name found. Any exception, such as one for an unknown locale ID, is logged and
    /// yields null.
    /// </summary>
    [CanBeNull]
    static string FetchXamlUIDesignerLocalizedName(int localeId, [NotNull] IVsEnvironmentInformation vsEnvironmentInformation) {
      if (localeId == 1033) // English
        return null;

      try {
        var cultureInfo = CultureInfo.GetCultureInfo(localeId);
        var name = cultureInfo.Name;
        var dashIndx = name.IndexOf('-');
        // For example, a culture named de-DE gives the candidates de and then de-DE, while a name
        // without a dash gives only itself.
        string[] locales = dashIndx >= 0 ? new[] { name.Substring(0, dashIndx), name } : new[] { name };

        FileSystemPath vsInstallDir = vsEnvironmentInformation.GetVsInstallDirFromRegistry();
        foreach (var locale in locales) {
          FileSystemPath designerDllFileSystemPath = vsInstallDir.Combine(string.Format("PrivateAssemblies\\{0}\\Microsoft.VisualStudio.ExpressionHost.resources.dll", locale));
          
          string resourceName = string.Format("VSPackage.{0}.resources", locale);
          var localizedName = GetXamlUIDesignerLocalizedName(designerDllFileSystemPath, resourceName);
          if (!string.IsNullOrEmpty(localizedName))
            return localizedName;
        }
      }
      catch (Exception e) {
        Logger.LogExceptionSilently(e);
     }

      return null;
    }

    /// <summary>
    /// Opens the assembly through a metadata loader, reads entry 100 of the named .resources
    /// stream, and returns it as text only when its type name matches the string check. Any failure
    /// is logged and yields null.
    /// </summary>
    private static string GetXamlUIDesignerLocalizedName(FileSystemPath dllPath, string resourceName) {
      try {
        using (var loader = new MetadataLoader()) {
          var assembly = loader.LoadFrom(dllPath, info => false);

          var disposition = ManifestResourceUtil.GetManifestResourceDisposition(assembly, resourceName);

          using (Stream resourceStream = disposition.CreateResourceReader()) {
            ResourceReader resourceReader = new ResourceReader(resourceStream);
            string resTypeName;
            byte[] buffer;
            resourceReader.GetResourceData("100", out resTypeName, out buffer);

            if (resTypeName == "ResourceTypeCode.String") {
              // The first byte must equal the count of bytes after it. For example, a 6-byte
              // buffer starting with 5 decodes bytes 1 through 5 as UTF-8. A buffer longer than
              // 256 bytes never passes, because one byte holds at most 255.
              if (buffer.Length > 1 && buffer[0] == buffer.Length - 1) {
                return Encoding.UTF8.GetString(buffer, 1, buffer.Length - 1);
              }
            }
          }
        }
      }
      catch (Exception e) {
        Logger.LogExceptionSilently(e);
      }

      return null;
    }

    private IEnumerable<Pair<uint, string>> LoadEnglishStringTable() {
      var result = new List<Pair<uint, string>>();

      var stringsFile = new XmlDocument();
      stringsFile.Load(VsStringResources.Localization);
      XmlElement root = stringsFile.DocumentElement;

      foreach (XmlElement element in XmlUtil.ChildElements(root)) {
        uint? id = element.GetAttribute<uint>("id");
        string value = element.GetAttribute("value");
        result.Add(Pair.Of(id.Value, value));
      }
      return result;
    }

    /// <returns>globalized</returns>
    public string GlobalizeString(string localized) {
      var result = localized;
      foreach(var english in myEnglishToLocalizedStringMap.Keys)
        result = result.Replace(myEnglishToLocalizedStringMap[english], english);
      return result;
    }

    /// <summary>
    /// Replaces English strings in command names with their localized versions.
    /// </summary>
    /// <param name="globalized">String containing English parts</param>
    /// <returns>Localized string</returns>
    public string LocalizeString(string globalized) {
      // Each key is replaced wherever it occurs, even inside longer words. Entries are applied in
      // the map's enumeration order, so a later key can match text produced by an earlier
      // replacement.
      var result = globalized;
      foreach(var english in myEnglishToLocalizedStringMap.Keys)
        result = result.Replace(english, myEnglishToLocalizedStringMap[english]);
      return result;
    }
  }
}
