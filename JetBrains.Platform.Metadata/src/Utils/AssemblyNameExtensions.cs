/*
 * Helpers for working with assembly identities: reading a name from a file, locating an assembly
 * file in a folder, parsing display names, and converting public keys and tokens between hex text
 * and bytes. Several comparisons of increasing strictness are built on case-insensitive names and
 * public key tokens: ReferenceMatchesDefinition, CompareIgnoreCultureAndVersion, Matches and the
 * name/version checks. Distance scores how far a candidate is from a required name, and
 * ChooseAssemblyName picks one entry from a list. It tries code-base path equality first, then an
 * exact version, then the highest version among name-and-token matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Metadata.Utils
{
  public static class AssemblyNameExtensions
  {
    /// <summary>
    /// The order here sets probing order in FindAssemblyFile. Every extension is tried in the
    /// folder itself before any is tried in the subfolder named after the assembly.
    /// </summary>
    [NotNull]
    public static readonly string[] AssemblyFileExtensionsWithDot = new[] { ".dll", ".exe", ".winmd" };

    /// <summary>
    /// Returns a <see cref="AssemblyNameInfo"/> object corresponding to the assembly file.
    /// </summary>
    [CanBeNull]
    public static AssemblyNameInfo GetAssemblyName([NotNull] this FileSystemPath assemblyPath)
    {
      if (assemblyPath == null)
        throw new ArgumentNullException("assemblyPath");

      return AssemblyNameReader.GetAssemblyName(assemblyPath);
    }

    /// <summary>
    /// Probes the folder for a file whose assembly name equals the short name exactly. Rejected
    /// candidates are collected rather than thrown, and the call throws only when no candidate
    /// qualifies.
    /// </summary>
    [NotNull]
    public static FileSystemPath FindAssemblyFile([NotNull] this FileSystemPath pathFolder, [NotNull] string sShortAssemblyName)
    {
      if (pathFolder == null)
        throw new ArgumentNullException("pathFolder");

      if (sShortAssemblyName == null)
        throw new ArgumentNullException("sShortAssemblyName");

      if (!pathFolder.ExistsDirectory)
        throw new InvalidOperationException(string.Format("The current file system path {0} is not a directory.", pathFolder.FullPath.QuoteIfNeeded()));

      // Yields six candidates. For "Foo" in lib these are lib/Foo.dll, lib/Foo.exe and
      // lib/Foo.winmd, then lib/Foo/Foo.dll, lib/Foo/Foo.exe and lib/Foo/Foo.winmd.
      var probingDirectories = new[] { pathFolder, pathFolder.Combine(sShortAssemblyName) }
        .SelectMany(basedir => AssemblyFileExtensionsWithDot.Select(ext => basedir.Combine(sShortAssemblyName + ext)));

      FileSystemPath resultFile = null;
      // The list is only created on the first failure, so IsValueCreated below tells whether any
      // existing candidate was rejected.
      var errors = default(LocalLazy<List<Exception>>);
      foreach (var file in probingDirectories.Where(path => path.ExistsFile))
      {
        try
        {
          // Each check throws into the catch below, so a bad candidate is recorded and the loop
          // goes on to the next file.
          var assemblyName = AssemblyNameReader.GetAssemblyName(file);
          if (assemblyName == null)
            throw new InvalidOperationException("A file with such a name exists, but isn't a valid .NET assembly.");
          // This comparison is case-sensitive, unlike the name checks elsewhere in this class.
          if (assemblyName.Name != sShortAssemblyName)
            throw new InvalidOperationException(string.Format("A .NET assembly file with such a name exists, but its assembly name {0} does not match.",
              assemblyName.Name.QuoteIfNeeded()));
          // A second valid match is recorded as an error, but the first match stays the result.
          if (resultFile != null)
            throw new InvalidOperationException(string.Format("Ambiguity: the file at {0} also contains a matching assembly.", resultFile.QuoteIfNeeded()));
          resultFile = file;
        }
        catch (Exception e)
        {
          errors.GetValue().Add(new InvalidOperationException(
            string.Format("Error loading assembly {0} from candidate file {1}. {2}", sShortAssemblyName.QuoteIfNeeded(),
              file.QuoteIfNeeded(),
              e.Message), e));
        }
      }

      if (resultFile == null)
      {
        // Only the first recorded error is appended to the message; the others are dropped.
        var innerMessage = errors.GetValue().Any() ? " " + ExceptionRenderer.RenderException(errors.GetValue().First()).Message : "";
        throw new InvalidOperationException(string.Format("The {0} assembly could not be located in the {1} directory.{2}",
          sShortAssemblyName.QuoteIfNeeded(),
          pathFolder.QuoteIfNeeded(), innerMessage));
      }
      // Reaching here means a file was found. Rejected candidates are only logged and the found
      // file is still returned.
      if (errors.IsValueCreated)
      {
        var e = new InvalidOperationException(string.Format("The {0} assembly was found in the {1} directory, but there were errors.",
          sShortAssemblyName.QuoteIfNeeded(),
          pathFolder.QuoteIfNeeded()));
        e.LogException();
      }

      return resultFile;
    }

    /// <summary>
    /// Returns null only for an ArgumentException from the constructor; any other exception
    /// propagates.
    /// </summary>
    [CanBeNull]
    public static AssemblyNameInfo ParseAssemblyName(this string assemblyFullName)
    {
      try
      {
        return new AssemblyNameInfo(assemblyFullName);
      }
      catch (ArgumentException)
      {
        return null;
      }
    }

    #region GetNameInfo
    [NotNull]
    public static AssemblyNameInfo GetNameInfo([NotNull] this Assembly ass)
    {
      if (ReferenceEquals(ass, null))
        throw new ArgumentNullException("ass");
      return new AssemblyNameInfo(ass.FullName);
    }
    #endregion

    /// <summary>
    /// Checks one assembly name reference against <paramref name="def"/> (which usually is the name of an actual loaded assembly).
    /// </summary>
    public static bool ReferenceMatchesDefinition(this AssemblyNameInfo @ref, AssemblyNameInfo def)
    {
      // Two mscorlib names match whatever their versions or tokens. Otherwise a Retargetable flag
      // on either side reduces the check to the name. Failing both, the check ignores version and
      // culture and compares tokens only when both sides have one.
      if (@ref.IsMscorlib() && def.IsMscorlib())
        return true;

      // If either is retargetable, checking by name is enough
      if ((def.Flags|@ref.Flags).HasFlag(AssemblyNameFlags.Retargetable) && string.Equals(@ref.Name, def.Name, StringComparison.OrdinalIgnoreCase))
        return true;

      return CompareIgnoreCultureAndVersion(@ref, def);
    }

    public static bool IsMscorlib(this AssemblyNameInfo assemblyName)
    {
      return assemblyName != null && "mscorlib".Equals(assemblyName.Name, StringComparison.OrdinalIgnoreCase);
    }


    public static bool IsWindowsWinmd(this AssemblyNameInfo assemblyName)
    {
      return assemblyName != null && "windows".Equals(assemblyName.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns FileSystemPath.Empty when there is no code base or the code base is not a valid URI;
    /// the URI error is logged, not thrown.
    /// </summary>
    [NotNull]
    public static FileSystemPath EvaluateFileSystemPath(this AssemblyNameInfo assemblyName)
    {
      var location = FileSystemPath.Empty;
      if (assemblyName.CodeBase != null)
      {
        try
        {
          location = FileSystemPath.TryParse(new Uri(assemblyName.CodeBase).AbsolutePath);
        }
        catch (UriFormatException ex)
        {
          ex.LogExceptionSilently();
        }
      }

      return location;
    }

    /// <summary>
    /// Two null arguments count as equal through the reference check. A single null gives false.
    /// </summary>
    public static bool CompareNameAndVersion(this AssemblyNameInfo name1, AssemblyNameInfo name2)
    {
      if (ReferenceEquals(name1, name2))
        return true;
      if (ReferenceEquals(name1, null) || ReferenceEquals(name2, null))
        return false;

      return String.Compare(name1.Name, name2.Name, StringComparison.OrdinalIgnoreCase) == 0 && name1.Version == name2.Version;
    }

    public static bool CompareName(AssemblyNameInfo name1, AssemblyNameInfo name2)
    {
      if (ReferenceEquals(name1, name2))
        return true;

      if (ReferenceEquals(name1, null) || ReferenceEquals(name2, null))
        return false;

      return String.Compare(name1.Name, name2.Name, StringComparison.OrdinalIgnoreCase) == 0;
    }

    #region Distance methods

    /// <summary>
    /// Sentinel for "no match at all". Distance uses MAX_DISTANCE - 1 for a name match whose token
    /// or version makes the candidate unusable.
    /// </summary>
    public const long
      MAX_DISTANCE = long.MaxValue;

    private static double ComputeDistanceComponent(int firstVersionComponent, int secondVersionComponent)
    {
      var separate = Math.Abs(firstVersionComponent - secondVersionComponent);
      return (double)separate;
    }

    /// <summary>
    /// A missing candidate version scores MAX_DISTANCE - 1. A missing required version scores 0, so
    /// any candidate version is a perfect fit.
    /// </summary>
    private static long Distance(Version first, Version second)
    {
      if (second == null)
        return MAX_DISTANCE - 1;
      if (first == null)
        return 0;
      long distance = (long)(ComputeDistanceComponent(first.Major, second.Major) * 1000d)
                      + (long)(ComputeDistanceComponent(first.Minor, second.Minor) * 100d)
        // minor version have less significancy then major version 
                      + (long)(ComputeDistanceComponent(first.Build, second.Build) * 10d) + Math.Abs(first.Revision - second.Revision);
      return distance;
    }

    public static long Distance([CanBeNull] this AssemblyNameInfo required, [CanBeNull] AssemblyNameInfo candidate)
    {
      if (required == null || candidate == null)
      {
        return MAX_DISTANCE;
      }
      if (!required.Name.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase))
      {
        return MAX_DISTANCE;
      }
      byte[] requiredToken = required.GetPublicKeyToken();

      var candidateToken = candidate.GetPublicKeyToken();
      // When the required name has a token, the candidate must carry the same non-empty token.
      // Otherwise it scores MAX_DISTANCE - 1.
      if (requiredToken != null && requiredToken.Length > 0)
      {
        if (candidateToken != null && candidateToken.Length > 0)
        {
          if (!ArrayUtil.Equals<byte>(requiredToken, candidateToken))
          {
            // candidateToken worse than nullToken
            return MAX_DISTANCE - 1;
          }
          return Distance(required.Version, candidate.Version);
        }
        return MAX_DISTANCE - 1;
      }
      // With no required token, a candidate without a version scores MAX_DISTANCE - 1 rather than
      // 0.
      if (candidate.Version == null)
      {
        return MAX_DISTANCE - 1;
      }
      return Distance(required.Version, candidate.Version);
    }

    #endregion

    /// <summary>
    ///  Converts AssemblyName from string form to byte form.
    ///  The string form is display as hex, wherease the byte form is the data that used to construct the string form.
    /// </summary>
    public static byte[] GetPublicKeyToken(this string value)
    {
      // The literal "null" and any length other than 16 both give an empty array. Sixteen hex
      // characters give 8 bytes. A pair that fails to parse leaves its byte as 0.
      if (string.Equals(value, "null", StringComparison.Ordinal))
        return EmptyArray<byte>.Instance;
      if (value.Length != 16)
        return EmptyArray<byte>.Instance;
      var result = new byte[value.Length / 2];
      for (int i = 0; i < value.Length; i += 2)
      {
        byte b;
        if (byte.TryParse(value.Substring(i, 2), NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out b))
          result[i / 2] = b;
      }
      return result;
    }

    /// <summary>
    /// Unlike the token overload, there is no length or "null" check. Each two-character pair
    /// becomes one byte, and unparseable pairs stay 0.
    /// </summary>
    public static byte[] GetPublicKey(this string value)
    {
      var result = new byte[value.Length / 2];
      for (int i = 0; i < value.Length; i += 2)
      {
        byte b;
        if (byte.TryParse(value.Substring(i, 2), NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out b))
          result[i / 2] = b;
      }
      return result;
    }

    /// <summary>
    /// Appends the hex string form of a public key token.
    /// </summary>
    public static void GetPublicKeyTokenString(byte[] value, StringBuilder sb)
    {
      // Writes two lowercase hex digits per byte, so the bytes 0xB7, 0x7A append "b77a".
      foreach (var t in value)
        sb.Append(t.ToString("x2", NumberFormatInfo.InvariantInfo));
    }

    public static string GetPublicKeyTokenString(this byte[] value)
    {
      var sb = new StringBuilder();
      GetPublicKeyTokenString(value, sb);
      return sb.ToString();
    }

    /// <summary>
    /// Three passes, the first success winning. The first pass takes a candidate with the same
    /// non-empty code-base path. The second takes a name-and-token match with an equal version. The
    /// third takes the name-and-token match with the highest version. index is -1 when null is
    /// returned.
    /// </summary>
    [CanBeNull]
    public static AssemblyNameInfo ChooseAssemblyName(this AssemblyNameInfo name, IList<AssemblyNameInfo> candidates, out int index)
    {
      var location = EvaluateFileSystemPath(name);
      if (!location.IsEmpty)
      {
        for (int i = 0; i < candidates.Count; i++)
        {
          AssemblyNameInfo value = candidates[i];
          if ((value != null) && (location == EvaluateFileSystemPath(value)))
          {
            index = i;
            return value;
          }
        }
      }

      if (name.Version != null)
      {
        for (int i = 0; i < candidates.Count; i++)
        {
          AssemblyNameInfo value = candidates[i];
          if ((value != null) && CompareIgnoreCultureAndVersion(value, name))
          {
            if (value.Version == name.Version)
            {
              index = i;
              return value;
            }
          }
        }
      }

      // Ties keep the earliest candidate. A match whose version is null is never replaced once it
      // is chosen, and it never replaces an earlier one.
      index = -1;
      for (int i = 0; i < candidates.Count; i++)
      {
        AssemblyNameInfo value = candidates[i];
        if ((value != null) && CompareIgnoreCultureAndVersion(value, name))
        {
          if ((index == -1) ||
              ((value.Version != null) && (candidates[index].Version != null) && (value.Version > candidates[index].Version)))
          {
            index = i;
          }
        }
      }
      return index < 0 ? null : candidates[index];
    }

    /// <summary>
    /// Returns false when the name has no token, even if the given token is empty too.
    /// </summary>
    public static bool ComparePublicKeyToken(AssemblyName name, [NotNull] byte[] token)
    {
      byte[] nameToken = name.GetPublicKeyToken();
      if ((nameToken == null) || (nameToken.Length == 0))
        return false;
      return ArrayUtil.Equals<byte>(nameToken, token);
    }

    /// <summary>
    /// Culture and version are not looked at. Tokens are compared only when both are non-empty, so
    /// a name without a token matches any token for the same name.
    /// </summary>
    public static bool CompareIgnoreCultureAndVersion(this AssemblyNameInfo name1, AssemblyNameInfo name2)
    {
      if (String.Compare(name1.Name, name2.Name, StringComparison.OrdinalIgnoreCase) != 0)
      {
        return false;
      }

      var token1 = name1.GetPublicKeyToken();

      var token2 = name2.GetPublicKeyToken();

      var hasToken1 = (token1 != null) && (token1.Length > 0);
      var hasToken2 = (token2 != null) && (token2.Length > 0);
      if (hasToken1 && hasToken2)
      {
        if (!ArrayUtil.Equals<byte>(token1, token2)) return false;
      }
      return true;
    }

    /// <summary>
    /// Prefixes the path with the file scheme and stores the escaped absolute URI, which
    /// EvaluateFileSystemPath later turns back into a path. A failure is logged and CodeBase is
    /// left as it was.
    /// </summary>
    public static void SetCodeBase(AssemblyNameInfo assemblyName, string fullPath)
    {
      try
      {
        var uri = new Uri(Uri.UriSchemeFile + Uri.SchemeDelimiter + fullPath);
        assemblyName.CodeBase = uri.AbsoluteUri;
      }
      catch (Exception e)
      {
        e.LogExceptionSilently();
      }
    }

    #region AssemblyNameRefrenceInfo

    /// <summary>
    /// Name is compared case-insensitively. Version and culture constrain the match only when both
    /// sides have a value, through MatchValue.
    /// </summary>
    public static bool Matches(AssemblyNameInfo name1, AssemblyNameInfo name2)
    {
      if (string.Equals(name1.Name, name2.Name, StringComparison.OrdinalIgnoreCase)
          && MatchValue(name2.Version, name1.Version)
          && MatchValue(name2.CultureInfo, name1.CultureInfo))
      {
        // A missing token means "no constraint"
        var token1 = name1.GetPublicKeyToken();
        var token2 = name2.GetPublicKeyToken();
        // Background: assemblies without strong names usually don't have token specified at all
        if (token1 == null || token2 == null)
        {
          return true;
        }
        // An empty token is no constraint either
        if (token1.Length == 0 || token2.Length == 0)
        {
          return true;
        }
        return ArrayUtil.Equals<byte>(token1, token2);
      }
      return false;
    }

    /// <summary>
    /// A null on either side acts as a wildcard. Otherwise the values' own Equals decides.
    /// </summary>
    private static bool MatchValue(object o1, object o2)
    {
      return (o1 == null) || (o2 == null) || o1.Equals(o2);
    }

    #endregion

    /// <summary>
    /// A revision of 0xFFFF drops the revision, and then a build of 0xFFFF also drops the build.
    /// Thus (1,2,0xFFFF,0xFFFF) gives 1.2 and (1,2,3,0xFFFF) gives 1.2.3, while (1,2,0xFFFF,4)
    /// keeps every component as 1.2.65535.4.
    /// </summary>
    public static Version CreateVersion(ushort majorVersion, ushort minorVersion, ushort buildNumber, ushort revisionNumber)
    {
      if (revisionNumber == 0xFFFF)
      {
        if (buildNumber == 0xFFFF)
        {
          return new Version(majorVersion, minorVersion);
        }
        return new Version(majorVersion, minorVersion, buildNumber);
      }
      return new Version(majorVersion, minorVersion, buildNumber, revisionNumber);
    }
  }
}
