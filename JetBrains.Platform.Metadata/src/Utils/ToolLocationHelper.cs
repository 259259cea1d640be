/*
 * Finds the content folders of an SDK on disk, reads its SDKManifest.xml into an SdkModuleInfo and
 * looks up platform SDK install folders in the registry. EnumerateContentRoots probes References,
 * then redist, then DesignTime, each through ReadFolder, which tries configuration and
 * architecture folder combinations in a fixed priority order. Combine turns missing folders into
 * nulls, which GetMostSpecificContentRoot skips. GetSdkModuleInfo parses the manifest and builds
 * the module through RetrieveSdkModuleInfo and the identity helpers, then fills its files through
 * FillContents and FillItemsAndParentHierarchy. All mutable state lives in the SdkModuleInfo being
 * built; the class itself holds only constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.Metadata.Utils
{
  public static class ToolLocationHelper
  {
    /// <summary>
    /// Content folders are joined as sdkRoot/folder/configuration/architecture by Combine.
    /// RedistFolder is also compared against the content root's grandparent in IsRedistContentRoot.
    /// </summary>
    private const string RedistFolder = "redist";
    private const string ReferencesFolder = "References";
    private const string DesignTimeFolder = "DesignTime";
    private const string DebugConfiguration = "Debug";
    private const string RetailConfiguration = "retail";
    private const string CommonConfiguration = "CommonConfiguration";
    private const string NeutralArchitecture = "Neutral";
    private const string AnyCPU = "AnyCPU";
    private const string Amd64 = "Amd64";
    private const string Msil = "msil";
    private const string X64 = "x64";
    private const string X86 = "x86";
    private const string ARM = "ARM";

    /// <summary>
    /// Returns the first existing folder in probe order, or null when none exists. For example,
    /// with configuration Debug and architecture AMD64, the first candidate is References/Debug/x64
    /// under sdkRoot.
    /// </summary>
    [CanBeNull]
    public static FileSystemPath GetMostSpecificContentRoot(string sdkRoot, [CanBeNull] string targetConfiguration = null,
                                                            [CanBeNull] string targetArchitecture = null)
    {
      return EnumerateContentRoots(sdkRoot, targetConfiguration, targetArchitecture).FirstOrDefault(path => path != null);
    }

    /// <summary>
    /// A lazy iterator: nothing is checked on disk until it is enumerated. The sequence contains
    /// null for every candidate that does not exist or has a null part, so callers must filter.
    /// Each of the three top folders yields 20 candidates, 60 in all.
    /// </summary>
    public static IEnumerable<FileSystemPath> EnumerateContentRoots(string sdkRoot, [CanBeNull] string targetConfiguration = null,
                                                                    [CanBeNull] string targetArchitecture = null)
    {
      var contentDirectories = new List<FileSystemPath>();

      // Normalizes the architecture before probing, so that project-style names match SDK folder
      // names.
      targetArchitecture = RemapSdkArchitecture(targetArchitecture);

      var sdkRootPath = new FileSystemPath(sdkRoot);

      var winMetadataFolder = sdkRootPath.Combine("Windows Metadata");
      if (winMetadataFolder.ExistsDirectory)
        contentDirectories.Add(winMetadataFolder);

      // References candidates come first, so GetMostSpecificContentRoot prefers any reference
      // folder over a redist or DesignTime one.
      foreach (FileSystemPath fileSystemPath in ReadFolder(ReferencesFolder, targetConfiguration, targetArchitecture, sdkRootPath))
      {
        yield return fileSystemPath;
      }

      foreach (var fileSystemPath in ReadFolder(RedistFolder, targetConfiguration, targetArchitecture, sdkRootPath))
      {
        yield return fileSystemPath;
      }

      foreach (var fileSystemPath in ReadFolder(DesignTimeFolder, targetConfiguration, targetArchitecture, sdkRootPath))
      {
        yield return fileSystemPath;
      }
    }

    /// <summary>
    /// Yields exactly 20 candidates. The target configuration comes first, then Debug, retail and
    /// CommonConfiguration, and each is tried with the target architecture, Neutral, x86, x64 and
    /// ARM in that order. When the target architecture is itself one of the fixed ones, the same
    /// path appears twice. When the configuration or architecture is null, those five entries are
    /// null.
    /// </summary>
    private static IEnumerable<FileSystemPath> ReadFolder(string rootFolderName, string targetConfiguration, string targetArchitecture, FileSystemPath sdkRootPath)
    {
      yield return Combine(sdkRootPath, rootFolderName, targetConfiguration, targetArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, targetConfiguration, NeutralArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, targetConfiguration, X86);
      yield return Combine(sdkRootPath, rootFolderName, targetConfiguration, X64);
      yield return Combine(sdkRootPath, rootFolderName, targetConfiguration, ARM);

      yield return Combine(sdkRootPath, rootFolderName, DebugConfiguration, targetArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, DebugConfiguration, NeutralArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, DebugConfiguration, X86);
      yield return Combine(sdkRootPath, rootFolderName, DebugConfiguration, X64);
      yield return Combine(sdkRootPath, rootFolderName, DebugConfiguration, ARM);

      yield return Combine(sdkRootPath, rootFolderName, RetailConfiguration, targetArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, RetailConfiguration, NeutralArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, RetailConfiguration, X86);
      yield return Combine(sdkRootPath, rootFolderName, RetailConfiguration, X64);
      yield return Combine(sdkRootPath, rootFolderName, RetailConfiguration, ARM);

      yield return Combine(sdkRootPath, rootFolderName, CommonConfiguration, targetArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, CommonConfiguration, NeutralArchitecture);
      yield return Combine(sdkRootPath, rootFolderName, CommonConfiguration, X86);
      yield return Combine(sdkRootPath, rootFolderName, CommonConfiguration, X64);
      yield return Combine(sdkRootPath, rootFolderName, CommonConfiguration, ARM);
    }

    /// <summary>
    /// Maps msil, AnyCPU and "Any CPU" to Neutral, and Amd64 to x64, ignoring case. Any other
    /// value, such as x86 or ARM, is returned unchanged, and null stays null, so Combine skips it.
    /// </summary>
    private static string RemapSdkArchitecture(string targetArchitecture)
    {
      if (targetArchitecture == null)
        return null;

      if (targetArchitecture.Equals(Msil, StringComparison.OrdinalIgnoreCase) || 
        targetArchitecture.Equals(AnyCPU, StringComparison.OrdinalIgnoreCase) ||
        targetArchitecture.Equals("Any CPU", StringComparison.OrdinalIgnoreCase))
      {
        targetArchitecture = NeutralArchitecture;
      }
      else if (targetArchitecture.Equals(Amd64, StringComparison.OrdinalIgnoreCase))
      {
        targetArchitecture = X64;
      }

      return targetArchitecture;
    }

    /// <summary>
    /// Returns null instead of a path when a part is null or the directory does not exist; this is
    /// how ReadFolder marks unusable candidates.
    /// </summary>
    [CanBeNull]
    private static FileSystemPath Combine(FileSystemPath sdkRootPath, string contentFolderName, string targetConfiguration,
                                          string targetArchitecture)
    {
      if (targetConfiguration == null || targetArchitecture == null)
        return null;

      var folder = sdkRootPath.Combine(contentFolderName).Combine(targetConfiguration).Combine(targetArchitecture);
      if (!folder.ExistsDirectory)
        return null;

      return folder;
    }

    /// <summary>
    /// Returns null when the manifest path does not parse, SDKManifest.xml is missing, there is no
    /// FileList element, or no module is built. Any exception while reading or parsing is logged
    /// with its stack trace and swallowed. The method then returns whatever result had been
    /// assigned, which may be null or a module whose contents were only partly filled.
    /// </summary>
    [CanBeNull]
    public static SdkModuleInfo GetSdkModuleInfo(FileSystemPath contentRoot, string manifestPath)
    {
      FileSystemPath manifestPathParsed = FileSystemPath.TryParse(manifestPath);
      if (manifestPathParsed.IsEmpty)
        return null;

      var filePath = manifestPathParsed.Combine("SDKManifest.xml");
      if (!filePath.ExistsFile)
        return null;

      SdkModuleInfo result = null;
      try
      {
        using (var stream = filePath.OpenFileForReading())
        {
          Encoding sdkFileEncoding;

          string text = stream.ReadTextFromFile(out sdkFileEncoding);

          // Several Surface SDKs messed up quote symbols in xml attributes
          string normalizedText = text.Replace(c => c == '“' || c == '”' ? '"' : c);

          var document = new XmlDocument();
          document.LoadXml(normalizedText);
          // The attributes of this FileList element drive every later step: identity, version,
          // applicability, dependencies and enumeration mode.
          var fileListElement = document.SelectSingleElement("FileList");

          if (fileListElement == null)
            return null;

          result = RetrieveSdkModuleInfo(contentRoot, manifestPathParsed, fileListElement);
          if (result == null)
            return null;

          // Dependencies are recorded before the redist early return, so they are kept even when
          // contents are skipped.
          result.RetriveAdditionalInfo(fileListElement);

          // skip redist sdks on import as Intellisense often already has needed winmd files in VC++ compiler directory (as part of compiler since they need them to build cpp)
          if ((result.AppliesTo & SdkAppliesTo.JavaScript) == 0 && IsRedistContentRoot(contentRoot))
          {
            // The module is returned without files, so its content collections stay empty.
            return result;
          }

          FillContents(contentRoot, fileListElement, result, document);
        }
      }
      catch (Exception exception)
      {
        Logger.LogMessage("Error while expanding sdk reference: {0}. \nInner exception: {1}",
                          filePath, exception.StackTrace);
      }
      return result;
    }

    /// <summary>
    /// Expects the folder/configuration/architecture layout produced by ReadFolder. For
    /// sdk/Redist/Retail/x86 the grandparent is Redist, which matches ignoring case.
    /// </summary>
    private static bool IsRedistContentRoot(FileSystemPath contentRoot)
    {
      return contentRoot.Directory.Directory.Name.Equals(RedistFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With ReferenceManagerEnumeration="files", every child file of the content root is added and
    /// the File list is ignored. Otherwise, each File element contributes a search mask: its
    /// Content path, or Reference if that is empty, or WindowsMetadata, cut to the last segment
    /// after the file system's directory separator and followed by '*'. A Reference ending in
    /// Foo.winmd gives the mask Foo.winmd*. A manifest with no File elements falls back to the mask
    /// "*".
    /// </summary>
    private static void FillContents(FileSystemPath contentRoot, XmlElement fileListElement, SdkModuleInfo result, XmlDocument sdkManifestDoc)
    {
      if (fileListElement.GetAttribute("ReferenceManagerEnumeration").Equals("files", StringComparison.OrdinalIgnoreCase))
      {
        foreach (var absoluteFilePath in contentRoot.GetChildFiles())
          result.AddContentItem(absoluteFilePath);

        return;
      }

      XmlNodeList contentFileList = sdkManifestDoc.SelectNodes("FileList/File");
      if (contentFileList == null)
        return;

      // Only a module named Windows, ignoring case, with a version of exactly "8.0" sets this
      // flag. It limits added files to the extension winmd, compared case-sensitively.
      bool isWindowsSdk = result.SdkName.Equals("Windows", StringComparison.OrdinalIgnoreCase) && result.Version.Equals("8.0");
      
      foreach (XmlElement fileElement in contentFileList)
      {
        string contenrRelativePath = fileElement.GetAttribute("Content");
        if (StringUtil.IsEmpty(contenrRelativePath))
          contenrRelativePath = fileElement.GetAttribute("Reference");

        if (StringUtil.IsEmpty(contenrRelativePath))
          contenrRelativePath = fileElement.GetAttribute("WindowsMetadata");

        if (StringUtil.IsEmpty(contenrRelativePath))
          continue;
        
        var pathParts = contenrRelativePath.Split(FileSystemDefinition.DirectorySeparatorChar);
        var mask = pathParts[pathParts.Length - 1];
        FillItemsAndParentHierarchy(contentRoot, result, mask + "*", isWindowsSdk);
      }

      if (contentFileList.Count == 0)
        FillItemsAndParentHierarchy(contentRoot, result, "*", isWindowsSdk);
    }

    /// <summary>
    /// A platform SDK declares PlatformIdentity, such as "Windows, version=8.0", which gives the
    /// name Windows, the version 8.0 and a rebuilt identity of the same form. An empty name or
    /// missing version throws ArgumentException, which GetSdkModuleInfo catches. An extension SDK
    /// takes its version from the manifest folder name and its name from the parent folder, so
    /// .../Microsoft.VCLibs/11.0 gives Microsoft.VCLibs and 11.0. Its identity then comes from
    /// CreateExtensionSdkIdentity, whose parsed version, if any, replaces the folder one.
    /// </summary>
    [CanBeNull]
    private static SdkModuleInfo RetrieveSdkModuleInfo(FileSystemPath contentRoot, FileSystemPath manifestPath, XmlElement fileListElement)
    {
      string version = null;
      string sdkName;
      bool isPlatformSdk = false;
      var platformIdentity = fileListElement.GetAttribute("PlatformIdentity");
      // GetAttribute returns an empty string for a missing attribute, so an empty value here means
      // an extension SDK.
      if (platformIdentity != string.Empty)
      {
        isPlatformSdk = true;
        var splitIdendity = platformIdentity.Split(',');
        var sdkNameString = splitIdendity[0].Trim();

        if (sdkNameString.Length == 0)
          throw new ArgumentException("SDK name is invalid");

        if (splitIdendity.Length > 1)
        {
          var sdkSubstring = splitIdendity[1];
          if (!StringUtil.IsEmpty(sdkSubstring))
          {
            var splitSdkIdentity = sdkSubstring.Split('=');
            if (splitSdkIdentity.Length > 1)
              version = splitSdkIdentity[1].Trim();
          }
        }

        if (version == null)
          throw new ArgumentException("Can't get platform SDK version");

        sdkName = sdkNameString;
        platformIdentity = CreatePlatfromSdkIdentity(sdkNameString, version);
      }
      else
      {
        version = manifestPath.Name;
        sdkName = manifestPath.Directory.Name;

        string versionFromAttribute;
        platformIdentity = CreateExtensionSdkIdentity(sdkName, fileListElement, out versionFromAttribute);

        if (versionFromAttribute != null)
          version = versionFromAttribute;
      }

      // The content folder is contentRoot/identity when that folder exists, and contentRoot itself
      // otherwise.
      var fullSdkDirectoryPath = contentRoot.Combine(platformIdentity);
      if (!fullSdkDirectoryPath.ExistsDirectory)
        fullSdkDirectoryPath = contentRoot;

      var appliesTo = fileListElement.GetAttribute("AppliesTo");

      SdkAppliesTo appliesToParsed;
      if (!string.IsNullOrEmpty(appliesTo))
        appliesToParsed = ParseAppliesTo(appliesTo);
      else
        appliesToParsed = SdkAppliesTo.Undefined;

      return new SdkModuleInfo(sdkName, manifestPath, fullSdkDirectoryPath, platformIdentity, version, isPlatformSdk, appliesToParsed);
    }

    /// <summary>
    /// Splits on '+', '|' and '!', trims spaces and parentheses, and ORs in every recognized token
    /// while ignoring unknown ones. For example, "CSharp + (VB | JavaScript)" gives CSharp, VB and
    /// JavaScript. Input with no recognized token yields the enum's zero value.
    /// </summary>
    private static SdkAppliesTo ParseAppliesTo(string value)
    {
      SdkAppliesTo sdkAppliesTo = default(SdkAppliesTo);

      var options = value.Split('+', '|', '!');

      foreach (var option in options)
      {
        var optionTrimmed = option.Trim(' ', '(', ')');
        switch (optionTrimmed)
        {
          case "WindowsAppContainer":
            sdkAppliesTo |= SdkAppliesTo.WindowsAppContainer;
            break;

          case "VisualC":
            sdkAppliesTo |= SdkAppliesTo.VisualC;
            break;

          case "VB":
            sdkAppliesTo |= SdkAppliesTo.VB;
            break;

          case "CSharp":
            sdkAppliesTo |= SdkAppliesTo.CSharp;
            break;

          case "WindowsXAML":
            sdkAppliesTo |= SdkAppliesTo.WindowsXAML;
            break;

          case "JavaScript":
            sdkAppliesTo |= SdkAppliesTo.JavaScript;
            break;

          case "Managed":
            sdkAppliesTo |= SdkAppliesTo.Managed;
            break;

          case "Native":
            sdkAppliesTo |= SdkAppliesTo.Native;
            break;
        }
      }

      return sdkAppliesTo;
    }

    /// <summary>
    /// Reads InstallationFolder from the software registry key Microsoft\Microsoft
    /// SDKs\{identifier}\v{version`}, so identifier Windows with version 8.0 looks under
    /// Microsoft\Microsoft SDKs\Windows\v8.0. A missing key, or a value that is not a string,
    /// yields FileSystemPath.Empty; otherwise the value goes through TryParse.
    /// </summary>
    [NotNull]
    public static FileSystemPath GetPlatformSDKPath([NotNull] TargetPlatformData targetPlatformData)
    {
      string value = null;
      string platfromSdkRegistryPath = string.Format("Microsoft\\Microsoft SDKs\\{0}\\v{1}",
                                                     targetPlatformData.TargetPlatformIdentifier, targetPlatformData.TargetPlatformVersion);

      Lifetimes.Using(lifetime =>
                        {
                          var regKey = RegistryUtil.OpenSoftwareKey(lifetime);
                          if (regKey == null)
                            return;

                          var key = regKey.OpenSubKey(platfromSdkRegistryPath);
                          if (key == null)
                            return;

                          var installationFolder = key.GetValue("InstallationFolder", string.Empty);
                          value = installationFolder as string;
                        });

      if (value == null)
        return FileSystemPath.Empty;

      return FileSystemPath.TryParse(value);
    }

    private static string CreatePlatfromSdkIdentity(string sdkName, string sdkVersion)
    {
      return string.Format("{0}, version={1}", sdkName, sdkVersion);
    }

    /// <summary>
    /// Parses FrameworkIdentity, or Identity when that is empty, as a name followed by a version.
    /// For "Microsoft.VCLibs.11.0, Version=11.0", the name part has no '=', and the version part
    /// loses its spaces and gives 11.0. Removing ".11.0" from the name then returns
    /// Microsoft.VCLibs with version 11.0. A name part of the form Name=value uses the value. Any
    /// other name part, or no attribute at all, returns sdkName and leaves version null.
    /// </summary>
    private static string CreateExtensionSdkIdentity(string sdkName, XmlElement fileListElement, out string version)
    {
      version = null;
      var identity = fileListElement.GetAttribute("FrameworkIdentity");

      if (string.IsNullOrEmpty(identity))
        identity = fileListElement.GetAttribute("Identity");

      if (!string.IsNullOrEmpty(identity))
      {
        var splitIdendity = identity.Split(',');

        // Name
        string nameString = null;
        var nameSubstring = splitIdendity[0].Trim();
        if (!string.IsNullOrEmpty(nameSubstring))
        {
          // Name = .NETCore
          // or .NETCore
          var splitName = nameSubstring.Split('=');
          if (splitName.Length > 1 && splitName[0].Equals("Name", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(splitName[1]))
            nameString = splitName[1];
          else if (splitName.Length == 1)
            nameString = splitName[0];
        }


        // Version
        if (splitIdendity.Length > 1 && nameString != null)
        {
          // version = 1.0
          // Version = 1.0
          var versionSubstring = splitIdendity[1].Replace(" ", string.Empty);
          if (!string.IsNullOrEmpty(versionSubstring))
          {
            var splitVersion = versionSubstring.Split('=');
            if (splitVersion.Length > 1 && splitVersion[0].Equals("Version", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(splitVersion[1]))
            {
              version = splitVersion[1];

              var versionSuffix = "." + version;
              nameString = nameString.Replace(versionSuffix, string.Empty);
            }
          }
        }

        if (nameString != null)
          return nameString;
      }

      return sdkName;
    }

    /// <summary>
    /// Searches contentRoot recursively with the mask; for Windows 8.0, only winmd files pass. Each
    /// accepted file goes through AddContentItem, and every directory between it and contentRoot
    /// goes into HierarchyItems. For example, root/a/b/x.winmd adds root/a/b and root/a, and the
    /// set drops repeats across files. The upward walk stops at contentRoot or at the empty path.
    /// </summary>
    private static void FillItemsAndParentHierarchy(FileSystemPath contentRoot, SdkModuleInfo result, string mask, bool isWindowsSdk)
    {
      foreach (var absoluteFilePath in contentRoot.GetChildFiles(mask, PathSearchFlags.RecurseIntoSubdirectories))
      {
        if (!isWindowsSdk || absoluteFilePath.ExtensionNoDot.Equals("winmd"))
        {
          result.AddContentItem(absoluteFilePath);
          var parentDirectory = absoluteFilePath;
          while (true)
          {
            parentDirectory = parentDirectory.Directory;
            if (parentDirectory == contentRoot || parentDirectory.Equals(FileSystemPath.Empty))
              break;

            result.HierarchyItems.Add(parentDirectory);
          }
        }
      }
    }
  }
}
