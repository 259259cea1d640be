/*
 * Parses assembly-qualified type names and bare assembly qualifications with regular expressions
 * built from named-group fragments, then turns the captured text into an AssemblyNameInfo. The
 * pattern strings are put together at type initialization from the group-name constants declared
 * above them. Each public method runs one compiled regex and passes the captured assembly name to
 * AssemblyNameExtensions.ParseAssemblyName. It then overlays public key token, culture and
 * version, but only where those groups matched non-empty text.
 */
using System;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils
{
  public static class ModuleQualificationUtil
  {
    /// <summary>
    /// These group names are shared by the pattern fragments and the Groups lookups below. They
    /// must stay declared before the fragments, because static initializers run in textual order
    /// and a later declaration would still be null when the fragments are concatenated.
    /// </summary>
    public static readonly string TYPE_GROUP = "type";
    public static readonly string ASSEMBLY_GROUP = "assembly";
    public static readonly string VERSION_GROUP = "version";
    public static readonly string CULTURE_GROUP = "culture";
    public static readonly string PUBLIC_KEY_TOKEN_GROUP = "publicKeyToken";

    /// <summary>
    /// IgnorePatternWhitespace drops the literal spaces in these fragments, so ", \s* " means a
    /// comma followed by optional whitespace. A type or assembly name is one run of characters that
    /// are neither whitespace nor commas.
    /// </summary>
    public static readonly string TYPE_PATTERN = "\\s* (?<" + TYPE_GROUP + @">[^\s,]+)";
    public static readonly string ASSEMBLY_PATTERN = @", \s* (?<" + ASSEMBLY_GROUP + @">[^\s,]+)";
    public static readonly string ASSEMBLY_PATTERN_NO_COMMA = @"\s* (?<" + ASSEMBLY_GROUP + @">[^\s,]+)";
    /// <summary>
    /// Version= accepts any run of digits and dots, including an empty one. Version=, Culture= and
    /// PublicKeyToken= are matched case-sensitively.
    /// </summary>
    public static readonly string VERSION_PATTERN = @", \s* Version=(?<" + VERSION_GROUP + @">[\d\.]*)";
    public static readonly string CULTURE_PATTERN = @", \s* Culture=(?<" + CULTURE_GROUP + @">\w+)";

    public static readonly string PUBLIC_KEY_TOKEN_PATTERN =
      @", \s* PublicKeyToken=(?<" + PUBLIC_KEY_TOKEN_GROUP + @">[\da-fA-F]+)";

    /// <summary>
    /// The pattern is anchored only at the start, so trailing text after the last recognized part
    /// is ignored. The optional parts must come in the order assembly, version, culture, token, and
    /// a part out of that order stays uncaptured. For "Ns.T, Lib, Version=1.2, Culture=neutral" the
    /// groups are type Ns.T, assembly Lib, version 1.2 and culture neutral.
    /// </summary>
    public static readonly string FULL_TYPE_NAME_PATTERN = "^" + TYPE_PATTERN + Optional(ASSEMBLY_PATTERN) +
                                                           Optional(VERSION_PATTERN) + Optional(CULTURE_PATTERN) +
                                                           Optional(PUBLIC_KEY_TOKEN_PATTERN);

    /// <summary>
    /// Every part is optional, so Match always succeeds, possibly with an empty match. Absence is
    /// detected through Group.Success instead.
    /// </summary>
    public static readonly string MODULE_QUALIFICATION_PATTERN = "^" + Optional(ASSEMBLY_PATTERN) +
                                                                 Optional(VERSION_PATTERN) + Optional(CULTURE_PATTERN) +
                                                                 Optional(PUBLIC_KEY_TOKEN_PATTERN);
                                                                 
    /// <summary>
    /// Same as above, but the assembly name starts the string without a comma, as in "Lib,
    /// Version=1.0".
    /// </summary>
    public static readonly string MODULE_QUALIFICATION_PATTERN_NO_COMMA = "^" + Optional(ASSEMBLY_PATTERN_NO_COMMA) +
                                                                 Optional(VERSION_PATTERN) + Optional(CULTURE_PATTERN) +
                                                                 Optional(PUBLIC_KEY_TOKEN_PATTERN);

    public static readonly Regex FULL_TYPE_NAME_REGEX = new Regex(FULL_TYPE_NAME_PATTERN,
                                                                  RegexOptions.IgnorePatternWhitespace);

    public static readonly Regex MODULE_QUALIFICATION_REGEX = new Regex(MODULE_QUALIFICATION_PATTERN,
                                                                        RegexOptions.IgnorePatternWhitespace);

    public static readonly Regex MODULE_QUALIFICATION_REGEX_NO_COMMA =
      new Regex(MODULE_QUALIFICATION_PATTERN_NO_COMMA,
                RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// Wraps a fragment as "(X)?" so the whole fragment may be absent.
    /// </summary>
    public static string Optional(string pattern)
    {
      return "(" + pattern + ")?";
    }

    [CanBeNull]
    public static AssemblyNameInfo GetAssemblyName(string moduleQualification, out string error, bool hasLeadingComma)
    {
      var match = (hasLeadingComma ? MODULE_QUALIFICATION_REGEX : MODULE_QUALIFICATION_REGEX_NO_COMMA).Match(moduleQualification);

      var group = match.Groups[ASSEMBLY_GROUP];
      if (!group.Success || group.Value.Length == 0)
      {
        error = "Assembly name is not found";
        return null;
      }

      AssemblyNameInfo assemblyName = AssemblyNameExtensions.ParseAssemblyName(group.Value);
      if (assemblyName == null)
      {
        error = "Failed to parse assembly name";
        return null;
      }

      group = match.Groups[PUBLIC_KEY_TOKEN_GROUP];
      if (group.Success)
      {
        var publicKeyToken = group.Value;
        if (publicKeyToken != String.Empty)
        {
          assemblyName.SetPublicKeyToken(publicKeyToken.GetPublicKeyToken());
        }
      }

      group = match.Groups[CULTURE_GROUP];
      if (group.Success)
      {
        var culture = group.Value;
        if (culture != String.Empty)
        {
          assemblyName.CultureInfo = culture;
        }
      }

      group = match.Groups[VERSION_GROUP];
      if (group.Success)
      {
        var version = group.Value;
        if (version != String.Empty)
        {
          // new Version throws for strings such as "1" (one component) or "1..2". The exception is
          // swallowed, so the Version property is left unchanged.
          try
          {
            assemblyName.Version = new Version(version);
          }
          catch (Exception)
          {
          }
        }
      }

      error = null;
      return assemblyName;
    }

    /// <summary>
    /// Returns String.Empty with a null assemblyName when no type name is captured, e.g. for "" or
    /// ", Lib". If the assembly part is missing or ParseAssemblyName returns null, the type name is
    /// still returned and assemblyName is null. The token, culture and version overlay follows the
    /// same rules as GetAssemblyName.
    /// </summary>
    public static string GetTypeName(string qualifiedTypeString, [CanBeNull] out AssemblyNameInfo assemblyName)
    {
      var match = FULL_TYPE_NAME_REGEX.Match(qualifiedTypeString);

      var group = match.Groups[TYPE_GROUP];
      if (!group.Success)
      {
        assemblyName = null;
        return String.Empty;
      }

      string typeName = group.Value;

      group = match.Groups[ASSEMBLY_GROUP];
      if (!group.Success || group.Value.Length == 0)
      {
        assemblyName = null;
        return typeName;
      }

      assemblyName = AssemblyNameExtensions.ParseAssemblyName(group.Value);
      if (assemblyName == null)
      {
        return typeName;
      }

      group = match.Groups[PUBLIC_KEY_TOKEN_GROUP];
      if (group.Success)
      {
        var publicKeyToken = group.Value;
        if (publicKeyToken != String.Empty)
        {
          assemblyName.SetPublicKeyToken(publicKeyToken.GetPublicKeyToken());
        }
      }

      group = match.Groups[CULTURE_GROUP];
      if (group.Success)
      {
        var culture = group.Value;
        if (culture != String.Empty)
        {
          assemblyName.CultureInfo = culture;
        }
      }

      group = match.Groups[VERSION_GROUP];
      if (group.Success)
      {
        var version = group.Value;
        if (version != String.Empty)
        {
          try
          {
            assemblyName.Version = new Version(version);
          }
          catch (Exception)
          {
          }
        }
      }

      return typeName;
    }
  }
}
