/*
 * Resolves source file names recorded in a source-server stream into locations from which the
 * sources can be fetched. The constructor keeps the stream's ini entries, variables and file lines
 * (each line has '*'-separated fields, the first being the source name) and indexes the lines by
 * bare file name. GetFileLocation finds the line whose first field matches a source name. It
 * builds a context from environment variables, the stream's variables and var1..varN from that
 * line, and expands SRCSRVTRG and SRCSRVCMD by recursive %name% substitution. WriteTo and ReadFrom
 * store and restore the same three inputs in one fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb
{
  // ReSharper disable UseStringInterpolation
  // ReSharper disable once CheckNamespace
  public class SrcSrvInfo
  {
    /// <summary>
    /// Raw file lines; the first '*'-separated field is the source name that lookups compare
    /// against.
    /// </summary>
    private readonly String[] myFileComponents;
    /// <summary>
    /// Maps a bare file name to the indices of every line whose first field ends in that name;
    /// several lines can share one name.
    /// </summary>
    private readonly IDictionary<string, int[]> myFileNameToFileComponentsMapping;
    private readonly IDictionary<String, String> myIni;
    private readonly IDictionary<String, String> myVariables;
    /// <summary>
    /// Characters that NormalizeLocalPath turns into '_'; the directory separator is removed from
    /// the set so the folder structure survives.
    /// </summary>
    private static readonly HashSet<char> INVALID_PATH_CHARS = new HashSet<char>(Path.GetInvalidPathChars().
      Concat(Path.GetInvalidFileNameChars()).
      Where(x => x != Path.DirectorySeparatorChar));

    public SrcSrvInfo(IDictionary<String, String> ini, IDictionary<String, String> variables, String[] fileComponents)
    {
      // Both dictionaries are copied with case-insensitive keys, so names such as VERCTRL or
      // SRCSRVTRG match in any casing.
      myVariables = new Dictionary<string, string>(variables, StringComparer.OrdinalIgnoreCase);
      myIni = new Dictionary<string, string>(ini, StringComparer.OrdinalIgnoreCase);
      myFileComponents = fileComponents;
      myFileNameToFileComponentsMapping = BuildFileNameToFileComponentsMapping(myFileComponents);
    }

    private static IDictionary<string, int[]> BuildFileNameToFileComponentsMapping(string[] components)
    {
      var result = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < components.Length; i++)
      {
        var fullName = components[i].Split('*');
        var fileName = Path.GetFileName(fullName[0]);
        var list = result.ValueOrDefault(fileName);
        // Lines "c:\a\x.cs*..." and "c:\b\x.cs*..." both land under "x.cs" as [0, 1]; lookups must
        // then compare the full first field.
        list = list == null ? new[] {i} : list.Concat(i).ToArray();
        result[fileName] = list;
      }
      return result;
    }

    public IDictionary<String, String> Ini { get { return myIni; } }
    public IDictionary<String, String> Variables { get { return myVariables; } }

    /// <summary>
    /// Expands the function forms %fnfile%(%name%), %fnbksl%(%name%) and %fnvar%(%name%) first,
    /// then plain %name% references; an unknown name becomes an empty string. Each value is
    /// expanded again through GetVariableValue, so variables may refer to other variables. With
    /// var2 = "src/a.cs", "%fnbksl%(%var2%)" gives "src\a.cs", and %fnfile% on "c:\x\a.cs" gives
    /// "a.cs". %fnvar% uses the expanded argument as the name of another variable.
    /// </summary>
    private static string ParseString(string val, IDictionary<string, string> context)
    {
      var rules = new Dictionary<string, Func<string, string>>
      {
        {"fnfile", Path.GetFileName},
        {"fnbksl", x => x.Replace("/", "\\")},
        {"fnvar", x => GetVariableValue(x, context) ?? ""}
      };

      var x1 = val;
      foreach (var kvp in rules)
      {
        var regex = new Regex(@"\%" + kvp.Key + @"\%\(\%([a-zA-Z_0-9]+)\%\)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        var converter = kvp.Value;
        // Function forms must be replaced before the plain pattern; otherwise %fnbksl% would match
        // as an empty variable and only "(value)" would remain.
        x1 = regex.Replace(x1, m => converter(GetVariableValue(m.Groups[1].Value, context) ?? ""));
      }
      var simpleVarRegex = new Regex(@"\%([a-zA-Z_0-9]+)\%", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
      x1 = simpleVarRegex.Replace(x1, m => GetVariableValue(m.Groups[1].Value, context) ?? "");

      return x1;
    }

    [CanBeNull]
    private static String GetVariableValue(String var, IDictionary<String, String> context)
    {
      // Returns null when the name is absent, which GetFileLocation treats as "no location";
      // inside ParseString it becomes "".
      var val = context.ValueOrDefault(var);
      return val != null ? ParseString(val, context) : null;
    }

    private static string[] SplitComponents(string components)
    {
      return components.Split('*');
    }

    private static String GetFileNameFromComponents(String components)
    {
      // A null input gives an empty string, and a line without '*' is returned whole as the name.
      if (components == null) return String.Empty;
      var indexOf = components.IndexOf('*');
      return indexOf >= 0 ? components.Substring(0, indexOf) : components;
    }

    private int[] GetPossibleMappingForFileName(String fileName)
    {
      return myFileNameToFileComponentsMapping.ValueOrDefault(fileName);
    }

    /// <summary>
    /// True only when the path equals, by FileSystemPath equality, the resolved local path of some
    /// line with the same bare file name.
    /// </summary>
    public bool IsOurLocalPath(String localPath)
    {
      var srcPath = new FileSystemPath(localPath);
      var indices = GetPossibleMappingForFileName(srcPath.Name);
      if (indices == null) return false;
      foreach (var idx in indices)
      {
        var loc = GetFileLocation(GetFileNameFromComponents(myFileComponents[idx]));
        if (loc != null && srcPath.Equals(new FileSystemPath(loc.LocalPath)))
          return true;
      }
      return false;
    }

    private static string NormalizeLocalPath(string localPath)
    {
      // On Windows " /src/a.cs " becomes "src\a.cs": it is trimmed, both slash kinds become the
      // separator, then the leading backslash is stripped.
      var result = localPath.Trim().Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimFromStart("\\");
      foreach (var c in INVALID_PATH_CHARS)
      {
        if (result.IndexOf(c) >= 0)
          result = result.Replace(c, '_');
      }
      return result;
    }

    private static IDictionary<string, string> GetEnvironmentContext()
    {
      var result = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
      var envVars = Environment.GetEnvironmentVariables();
      foreach (string key in envVars.Keys)
      {
        // Environment variables seed the context; GetFileLocation lets stream variables and
        // var1..varN override them.
        result[key] = envVars[key] as string ?? string.Empty;
      }
      return result;
    }

    [CanBeNull]
    public SourceLocation GetFileLocation(String srcName)
    {
      var sourceContext = CreateContextFromSourceName(srcName);
      if (sourceContext == null)
        return null;
      // On a key clash the second dictionary wins, so values from the source line take precedence
      // over the environment.
      var context = ContextCombine(GetEnvironmentContext(), sourceContext);

      var verctrl = myIni.ValueOrDefault("VERCTRL");
      // SRCSRVTRG, once expanded, is the download target; without it no location can be produced.
      var localPath = GetVariableValue("SRCSRVTRG", context);
      if (localPath == null)
        return null;

      if ("http".Equals(verctrl, StringComparison.OrdinalIgnoreCase))
      {
        Uri uri;
        try
        {
          uri = new Uri(localPath);
        }
        catch (UriFormatException)
        {
          return null;
        }

        if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
          return null;
        var normalizedPath = NormalizeLocalPath(uri.PathAndQuery);
        return new SourceLocation(normalizedPath, SourceLocationKind.HTTP, cacheDirectory => localPath);
      }

      // Command sources need a non-empty expanded SRCSRVCMD. The delegate expands it again at call
      // time with targ set to the cache directory, so %targ% in the command points there.
      if (!String.IsNullOrEmpty(GetVariableValue("SRCSRVCMD", context)))
        return new SourceLocation(NormalizeLocalPath(localPath), SourceLocationKind.CMD,
          cacheDirectory => GetVariableValue("SRCSRVCMD", ContextCombine(context, "targ", cacheDirectory)));

      return null;
    }


    /// <summary>
    /// The write order must match the read order in ReadFrom.
    /// </summary>
    public void WriteTo(BinaryWriter writer)
    {
      writer.WriteStringDictionary(myIni);
      writer.WriteStringDictionary(myVariables);
      writer.WriteStringCollection(myFileComponents);
    }

    [NotNull]
    public static SrcSrvInfo ReadFrom(BinaryReader reader)
    {
      var ini = reader.ReadStringDictionary();
      var variables = reader.ReadStringDictionary();
      var components = reader.ReadStringCollection();
      return new SrcSrvInfo(ini, variables, components);
    }
    
    /// <summary>
    /// Bare file name narrows the candidates, then the full first field is compared
    /// case-insensitively; the first match wins, and -1 means none.
    /// </summary>
    private int GetIndexBySourceName(string srcName)
    {
      var idx = GetPossibleMappingForFileName(Path.GetFileName(srcName));
      if (idx == null) return -1;
      foreach (var c in idx)
        if (srcName.Equals(GetFileNameFromComponents(myFileComponents[c]), StringComparison.OrdinalIgnoreCase))
          return c;
      return -1;
    }

    private static IDictionary<String, String> ContextCombine(IDictionary<String, String> context, String newKey, String newValue)
    {
      var result = new Dictionary<string, string>(context, StringComparer.OrdinalIgnoreCase);
      result[newKey] = newValue;
      return result;
    }

    private static IDictionary<String, String> ContextCombine(IDictionary<String, String> context, IEnumerable<KeyValuePair<string, string>> secondContext)
    {
      var result = new Dictionary<string, string>(context, StringComparer.OrdinalIgnoreCase);
      foreach (var kvp in secondContext) result[kvp.Key] = kvp.Value;
      return result;
    }

    private IDictionary<String, String> CreateContextFromSourceName(String srcName)
    {
      var idx = GetIndexBySourceName(srcName);
      if (idx < 0) return null;

      // Line "c:\src\a.cs*SRV*a.cs" adds var1 = "c:\src\a.cs", var2 = "SRV" and var3 = "a.cs",
      // replacing any stream variable with those names.
      var result = new Dictionary<string, string>(myVariables, StringComparer.OrdinalIgnoreCase);
      var components = SplitComponents(myFileComponents[idx]);
      for (int i = 0; i < components.Length; i++)
        result["var" + (i + 1)] = components[i];
      return result;
    }

    public void DumpSelf(StringBuilder builder, int indent, int maxComponentsToDump)
    {
      var padding = new String(' ', indent);

      builder.AppendLine(padding + "-- ini --");
      foreach (var kvp in myIni)
        builder.AppendLine(padding + "{0} = {1}", kvp.Key, kvp.Value);

      builder.AppendLine(padding + "-- variables --");
      foreach (var kvp in myVariables)
        builder.AppendLine(padding + "{0} = {1}", kvp.Key, kvp.Value);

      builder.AppendLine(padding + "-- components --");
      var componentsCounter = 0;
      foreach (var component in myFileComponents)
      {
        builder.AppendLine(padding + component);
        componentsCounter++;
        // A limit of zero or less dumps every line; with a limit of 2, a third line is written,
        // then "..." and the loop stops.
        if (maxComponentsToDump > 0 && componentsCounter > maxComponentsToDump)
        {
          builder.AppendLine(padding + "...");
          break;
        }
      }
    }
  }
}
