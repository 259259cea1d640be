/*
 * Loads the solution's stored settings as XML documents for the User and Team scopes and hands
 * each one found to the base class's deserializer. For each scope, the current-location file is
 * tried first; only when that yields nothing is the solution directory scanned for legacy files.
 * Among those, the newest one older than the running product is picked and flagged for upgrade. A
 * file that exists but fails to load is logged and shown in an error box, and that scope then
 * counts as having no document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Configuration;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.ProjectModel.Impl;
using JetBrains.UI.Components;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Configuration
{
  [Obsolete]
  public sealed class SolutionSettingsComponent : SettingsComponentBase
  {
    private readonly ISolution mySolution;
    /// <summary>
    /// Supplies the legacy settings file suffix and the product version used to filter legacy
    /// files.
    /// </summary>
    private readonly IApplicationDescriptor myApplicationDescriptor;

    public SolutionSettingsComponent(ISolution solution, IApplicationDescriptor applicationDescriptor, ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
      mySolution = solution;
      myApplicationDescriptor = applicationDescriptor;
    }

    /// <summary>
    /// User is deserialized before Team; the result is true when at least one of the two scopes
    /// produced a document.
    /// </summary>
    protected override bool OnLoadSettingsXmlBag(
      Action<XmlDocument, XmlExternalizationScope> funcDeserializeXmlBag)
    {
      var userDocument = GetSettingsDocument(XmlExternalizationScope.User);
      if (userDocument!=null)
        funcDeserializeXmlBag(userDocument, XmlExternalizationScope.User);

      var teamDocument = GetSettingsDocument(XmlExternalizationScope.Team);
      if (teamDocument!=null)
        funcDeserializeXmlBag(teamDocument, XmlExternalizationScope.Team);

      return userDocument!=null || teamDocument!=null;
    }

    /// <summary>
    /// A current file that fails to load also returns null here, so the legacy lookup still runs
    /// after its error box has been shown.
    /// </summary>
    [CanBeNull]
    private XmlDocument GetSettingsDocument(XmlExternalizationScope scope)
    {
      var settingsDocument = GetSettingsDocument_CurrentVersion(scope);
      if (settingsDocument!=null)
        return settingsDocument;

      settingsDocument = GetSettingsDocument_LegacyVersion(scope);
      if (settingsDocument!=null)
        return settingsDocument;

      return null;
    }

    [CanBeNull]
    private XmlDocument GetSettingsDocument_LegacyVersion(XmlExternalizationScope scope)
    {
      try
      {
        // A relative solution path has no directory to scan, so no legacy file is looked for.
        if (!mySolution.SolutionFilePath.IsAbsolute) return null;

        var solutionFile = mySolution.SolutionFilePath;
        var slnDir = solutionFile.Directory;
        if (!slnDir.ExistsDirectory) return null;

        var slnFilenameNoExt = solutionFile.NameWithoutExtension;
        var slnFileExtension = SolutionElement.GetSolutionOrProjectLegacySettingsFileSuffix(scope, myApplicationDescriptor);
        var candidates = new List<JetTuple<FileSystemPath, Version>>();
        var defaultLocation = slnDir.Combine(slnFilenameNoExt + slnFileExtension);
        // The unversioned file is ranked as version 3.255. Any numbered file with a higher version
        // beats it, and it beats any lower one.
        if (defaultLocation.ExistsFile) candidates.Add(JetTuple.Of(defaultLocation, new Version(3, 255, 0, 0)));

        // Matches "<solution name>.<major>.<minor><suffix>" case-insensitively, with both parts
        // escaped. For solution Foo, "Foo.4.1" plus the suffix gives major 4 and minor 1.
        var versionedLocationRegex = new Regex(String.Format(@"^{0}\.(?<{2}>\d+)\.(?<{3}>\d+){1}$", Regex.Escape(slnFilenameNoExt), Regex.Escape(slnFileExtension), "VersionMajor", "VersionMinor"), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        foreach (var filePath in slnDir.GetChildFiles())
        // We don't support legacy settings for the projects, only for the solutions
        {
          var match = versionedLocationRegex.Match(filePath.Name);
          if (match.Success)
          {
            int versionMajor;
            // A digit run too long for an int fails TryParse, and that file is skipped.
            if (!Int32.TryParse(match.Groups["VersionMajor"].Value, out versionMajor)) continue;
            int versionMinor;
            if (!Int32.TryParse(match.Groups["VersionMinor"].Value, out versionMinor)) continue;
            var specificVersion = new Version(versionMajor, versionMinor, 0, 0);
            // Only versions strictly below the running product are upgrade sources. With product
            // 4.5.x, a 4.1 file is kept and a 6.0 file is skipped.
            if (specificVersion >= myApplicationDescriptor.ProductVersion) continue;

            candidates.Add(JetTuple.Of(filePath, specificVersion));
          }
        }

        if (candidates.Count==0)
          return null;

        // Keeps the highest version, and on ties the earlier entry wins because of >=. For
        // example, candidates 3.255 (the default) and 4.1 give the 4.1 file.
        var mostRecentPath = candidates.Aggregate(JetTuple.Of((FileSystemPath) null, new Version(0, 0, 0, 0)),
          (α, β) => α.B >= β.B ? α : β);
        // The seed survives only if every candidate has version 0.0, such as a lone "Foo.0.0"
        // file, so its null path is never loaded.
        if (mostRecentPath.B==new Version(0, 0, 0, 0))
          return null;

        try
        {
          var settingsDocument = new XmlDocument();
          // With no resolver, external entities and DTDs referenced by the file are not fetched
          // during Load.
          settingsDocument.XmlResolver = null;
          mostRecentPath.A.ReadStream(settingsDocument.Load);

          // mostRecentPath.B is obtained from the same mostRecentPath.A
          ShouldUpgradeSettings(mostRecentPath.B);

          return settingsDocument;
        }
        catch (Exception ex)
        {
          // A read or upgrade failure is shown to the user with the file path, and no document is
          // returned for this scope.
          Logger.LogExceptionSilently(ex);
          MessageBox.ShowError(
            String.Format("The Solution Settings file could not be upgraded from the previous version.\n\n{0}\nat {1}",
              ex.RenderException().Message, mostRecentPath.A));
          return null;
        }
      }
      catch (Exception ex)
      {
        // Failures while inspecting the directory are only logged, with no error box.
        Logger.LogException(ex);
        return null;
      }
    }

    [CanBeNull]
    private XmlDocument GetSettingsDocument_CurrentVersion(XmlExternalizationScope scope)
    {
      var xmlBag = new XmlDocument();
      xmlBag.XmlResolver = null;

      // Starts as Empty so the error message still has a value if the path lookup itself throws.
      var settingsPath = FileSystemPath.Empty;
      try
      {
        settingsPath = SolutionElement.SolutionSettingsLegacyPath(mySolution, scope, myApplicationDescriptor);
        // A missing path or a missing file is not an error: it returns null and lets the legacy
        // lookup run.
        if (settingsPath.IsNullOrEmpty() || !settingsPath.ExistsFile)
          return null;

        xmlBag.Load(settingsPath.FullPath);
        return xmlBag;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);

        MessageBox.ShowError(
          string.Format("The Solution Settings file could not be loaded.\n\n{0}\nat {1}", ex.RenderException().Message,
            settingsPath));
        return null;
      }
    }

    protected override ICollection<XmlExternalizationScope> ValidXmlExternalizationScopes
    {
      get { return ourValidXmlExternalizationScopes; }
    }

    /// <summary>
    /// Only these two scopes are accepted by the base class for this component.
    /// </summary>
    private static readonly XmlExternalizationScope[] ourValidXmlExternalizationScopes = new[]
    {
      XmlExternalizationScope.Team,
      XmlExternalizationScope.User
    };
  }
}
