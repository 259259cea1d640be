using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Standalone.WebSite
{
  /// <summary>
  /// The format version of a solution file ("Format Version 11.00" in its header) and the highest
  /// .NET Framework version the Visual Studio that writes it targets.
  /// </summary>
  public class SolutionFormatVersion
  {
    public static readonly SolutionFormatVersion Unknown = new SolutionFormatVersion("", new Version(0, 0));

    private static readonly Dictionary<string, SolutionFormatVersion> ourKnownVersions =
      new Dictionary<string, SolutionFormatVersion>
        {
          {"8.00", new SolutionFormatVersion("8.00", new Version(1, 1))},
          {"9.00", new SolutionFormatVersion("9.00", new Version(2, 0))},
          {"10.00", new SolutionFormatVersion("10.00", new Version(3, 5))},
          {"11.00", new SolutionFormatVersion("11.00", new Version(4, 0))},
          {"12.00", new SolutionFormatVersion("12.00", new Version(4, 5))},
        };

    private readonly string myFormatVersion;
    private readonly Version myMaxPlatformVersion;

    private SolutionFormatVersion(string formatVersion, Version maxPlatformVersion)
    {
      myFormatVersion = formatVersion;
      myMaxPlatformVersion = maxPlatformVersion;
    }

    /// <summary>
    /// The known version for the header's text (e.g. "11.00"); <see cref="Unknown"/> for any other.
    /// </summary>
    [NotNull]
    public static SolutionFormatVersion Get([CanBeNull] string formatVersion)
    {
      SolutionFormatVersion result;
      if (formatVersion != null && ourKnownVersions.TryGetValue(formatVersion, out result))
        return result;
      return Unknown;
    }

    [NotNull]
    public Version MaxPlatformVersion
    {
      get { return myMaxPlatformVersion; }
    }

    public override string ToString()
    {
      return myFormatVersion;
    }
  }
}
