/*
 * Turns framework name strings into Version objects and builds lookups from PlatformInfo
 * sequences. Both extractors share one regex and return null, rather than throwing, when no
 * version is found or a number cannot be parsed. The extension methods either map each platform's
 * single folder to its id, or pick one id by identifier, version and optional profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  public static class FrameworkDetectionUtils
  {
    /// <summary>
    /// The pattern is unanchored, so it takes the first "v&lt;major&gt;.&lt;minor&gt;" anywhere in
    /// the name, with optional build and revision parts; IgnorePatternWhitespace makes the spaces
    /// in the pattern meaningless.
    /// </summary>
    private static readonly Regex ourFrameworkNameRegex = new Regex(
        @"v(?<major>[0-9]+) \. (?<minor>[0-9]+) ( \. (?<build>[0-9]+) (\. (?<revision>[0-9]+)) ? ) ?  ", RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// The result keeps as many parts as matched, e.g. "v4.5.1" gives 4.5.1 and "v4.5" gives 4.5.
    /// </summary>
    [CanBeNull]
    public static Version ExtractExactVersion(string name)
    {
      var match = ourFrameworkNameRegex.Match(name);
      if (!match.Success)
        return null;

      var majorGroup = match.Groups["major"];
      var minorGroup = match.Groups["minor"];
      var buildGroup = match.Groups["build"];
      var revisionGroup = match.Groups["revision"];

      try
      {
        if (buildGroup.Success && revisionGroup.Success)
          return new Version(int.Parse(majorGroup.Value), int.Parse(minorGroup.Value), int.Parse(buildGroup.Value), int.Parse(revisionGroup.Value));
        if (buildGroup.Success)
          return new Version(int.Parse(majorGroup.Value), int.Parse(minorGroup.Value), int.Parse(buildGroup.Value));
        return new Version(int.Parse(majorGroup.Value), int.Parse(minorGroup.Value));
      }
      catch (FormatException e)
      {
        Logger.LogExceptionSilently(e);
      }
      catch (OverflowException e)
      {
        Logger.LogExceptionSilently(e);
      }

      return null;
    }

    /// <summary>
    /// Ignores any build and revision parts, so "v4.5.1" gives 4.5.
    /// </summary>
    [CanBeNull]
    public static Version ExtractMajorMinorVersion(string name)
    {
      var match = ourFrameworkNameRegex.Match(name);
      if (!match.Success)
        return null;

      var majorGroup = match.Groups["major"];
      var minorGroup = match.Groups["minor"];

      try
      {
        return new Version(int.Parse(majorGroup.Value), int.Parse(minorGroup.Value));
      }
      catch (FormatException e)
      {
        Logger.LogExceptionSilently(e);
      }
      catch (OverflowException e)
      {
        Logger.LogExceptionSilently(e);
      }
      return null;
    }

    /// <summary>
    /// Single() throws unless each platform has exactly one folder, and Add throws if two platforms
    /// share a folder.
    /// </summary>
    public static IDictionary<FileSystemPath, PlatformID> ToPlatformFoldersPrefixes(this IEnumerable<PlatformInfo> platforms)
    {
      var result = new Dictionary<FileSystemPath, PlatformID>();

      foreach (var pi in platforms)
        result.Add(pi.PlatformFolders.Single(), pi.PlatformID);

      return result;
    }

    public static PlatformID FindPlatform([NotNull] this IEnumerable<PlatformInfo> platforms, [NotNull] FrameworkIdentifier identifier, [NotNull] Version version,
        ProfileIdentifier profile = null)
    {
      if (platforms == null) throw new ArgumentNullException("platforms");
      if (identifier == null) throw new ArgumentNullException("identifier");
      if (version == null) throw new ArgumentNullException("version");

      // Version is compared with ==, and the profile filter applies only when a profile is given.
      var matchedPlatforms = platforms.Where(pi => pi.Identifier == identifier && pi.Version == version).ToArray();
      if (profile != null)
        matchedPlatforms = matchedPlatforms.Where(pi => pi.Profile == profile).ToArray();
      // Several matches are logged, and the first one in input order is still returned; no match
      // gives null.
      if (matchedPlatforms.Length > 1)
        Logger.LogError("More than one platform matches in FindPlatform, matching by {0}, {1}, {2}", identifier, version, profile);

      return matchedPlatforms.Length > 0 ? matchedPlatforms[0].PlatformID : null;
    }
  }
}
