/*
 * Holds the ini entries, variables and file component lines of a source server stream, and
 * resolves a source path to a SourceLocation. Resolution first finds the component line whose
 * first '*'-separated field equals the path. It then builds a variable context: environment
 * variables, overridden by ini, then variables, then var1..varN from that line's fields. Finally
 * it expands %...% references recursively to get SRCSRVTRG and SRCSRVCMD. WriteTo and ReadFrom
 * write and read the three inputs in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb.SrcSrv
{
  public class SrcSrvInfo
  {
    private readonly string[] myFileComponents;
    private readonly IDictionary<string, int[]> myFileNameToFileComponentsMapping;
    private readonly IDictionary<string, string> myIni;
    private readonly IDictionary<string, string> myVariables;
    private readonly IDictionary<string, string> myInitialContext;

    /// <summary>
    /// The directory separator is left out of this set, so NormalizeLocalPath keeps separators
    /// while replacing every other invalid character.
    /// </summary>
    private static readonly HashSet<char> ourInvalidPathChars = new HashSet<char>(
      FileSystemDefinition.InvalidPathChars.Concat(FileSystemDefinition.InvalidFileNameChars).Where(x => x != FileSystemDefinition.DirectorySeparatorChar));

    public SrcSrvInfo([NotNull] IEnumerable<KeyValuePair<string, string>> ini, [NotNull] IEnumerable<KeyValuePair<string, string>> variables, [NotNull] string[] fileComponents)
    {
      myVariables = CreateContext(variables);
      myIni = CreateContext(ini);
      // ContextCombine copies the ini entries first and then assigns the variables, so on a shared
      // key the variable's value wins.
      myInitialContext = ContextCombine(myIni, myVariables);
      myFileComponents = fileComponents;
      myFileNameToFileComponentsMapping = BuildFileNameToFileComponentsMapping(myFileComponents);
    }

    // Several components may share one file name, so each name maps to the indices of all of them
    private static IDictionary<string, int[]> BuildFileNameToFileComponentsMapping(string[] components)
    {
      // Keys compare case-insensitively. For example, components 0 "c:\a\X.cs*..." and 3
      // "d:\b\x.cs*..." both map under "x.cs" to [0, 3]. Components whose first field does not
      // parse as a path are skipped.
      var result = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
      for (var i = 0; i < components.Length; i++)
      {
        string[] comp = components[i].Split('*');
        FileSystemPath path = FileSystemPath.TryParse(comp[0]);
        if (path.IsEmpty) continue;
        
        string fileName = path.Name;
        
        int[] indices = result.ValueOrDefault(fileName);
        indices = indices == null ? new[] {i} : indices.Concat(i).ToArray();
        result[fileName] = indices;
      }
      return result;
    }

    [NotNull]
    public IDictionary<string, string> Ini
    {
      get { return myIni; }
    }

    [NotNull]
    public IDictionary<string, string> Variables
    {
      get { return myVariables; }
    }
    
    [CanBeNull]
    private static string GetFileNameFunc([NotNull] string name)
    {
      FileSystemPath path = FileSystemPath.TryParse(name);
      if (path.IsEmpty) return null;
      return path.Name;
    }

    [CanBeNull]
    private static string ParseString([NotNull] string val, [NotNull] IDictionary<string, string> context)
    {
      // The functions close over context, so %fnvar%(name) looks up the value of the variable
      // named by its expanded argument, and an unknown name gives "".
      IDictionary<string, Func<string, string>> functions = new Dictionary<string, Func<string, string>>
      {
        {"fnfile", GetFileNameFunc},
        {"fnbksl", x => x.Replace("/", "\\")},
        {"fnvar", x => GetVariableValue(x, context) ?? ""}
      };

      string result = val;
      foreach (var pair in functions)
      {
        // The greedy (.*) with Singleline captures up to the last ')' in the string. The capture
        // is expanded recursively before the function is applied. For example, with
        // var1="c:\s\a.cs", %fnfile%(%var1%) becomes "a.cs".
        var regex = new Regex(String.Format(@"\%{0}\%\((.*)\)", pair.Key), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var converter = pair.Value;
        result = regex.Replace(result, delegate(Match m)
        {
          return converter(ParseString(m.Groups[1].Value, context) ?? "");
        });
      }
      
      // Plain %name% references run after the function calls. Each is replaced by the variable's
      // recursively expanded value, or by "" when the name is not in context.
      var varRegex = new Regex(@"\%([a-zA-Z_0-9]+)\%", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
      result = varRegex.Replace(result, delegate(Match m)
      {
        return GetVariableValue(m.Groups[1].Value, context) ?? "";
      });
      
      return result;       
    }
    
    [CanBeNull]
    private static string GetVariableValue([NotNull] string var, [NotNull] IDictionary<string, string> context)
    {
      // A stored value is itself expanded against the same context, so variables may refer to
      // other variables.
      string value = context.ValueOrDefault(var);
      return value != null ? ParseString(value, context) : null;
    }

    private static string[] SplitComponents(string components)
    {
      return components.Split('*');
    }
    
    [NotNull]
    private static FileSystemPath GetFileNameFromComponents([CanBeNull] string components)
    {
      if (components == null)
      {
        return FileSystemPath.Empty;
      }

      var wildcardPos = components.IndexOf('*');
      // Only the text before the first '*' is taken as the file path. A line without '*' is used
      // whole.
      var fileNameString = wildcardPos < 0 ? components : components.Substring(0, wildcardPos);
      return FileSystemPath.TryParse(fileNameString);
    }

    [CanBeNull]
    private int[] GetPossibleMappingForFileName([NotNull] string fileName)
    {
      return myFileNameToFileComponentsMapping.ValueOrDefault(fileName);
    }

    public bool MayHaveMappingFor(string shortFileName)
    {
      return myFileNameToFileComponentsMapping.ContainsKey(shortFileName);
    }
    
    public bool IsOurLocalPath(FileSystemPath localPath)
    {
      // Candidates are found by short file name only. A match requires the resolved LocalPath of
      // some candidate to equal localPath exactly.
      var possibleMappings = GetPossibleMappingForFileName(localPath.Name);
      if (possibleMappings == null) return false;
      foreach (var mapping in possibleMappings)
      {
        var sourceLocation = GetFileLocation(GetFileNameFromComponents(myFileComponents[mapping]));
        if (sourceLocation == null) continue;
        if (localPath.Equals(new FileSystemPath(sourceLocation.LocalPath))) return true;
      }
      return false;
    }
    
    private static string NormalizeLocalPath(string localPath)
    {
      // The string is trimmed, both slash kinds become the platform separator, TrimFromStart drops
      // a leading "\\", and any remaining invalid character becomes '_'. For example, with '\' as
      // separator, "/src/a<b>.cs" becomes "src\a_b_.cs".
      string result = localPath.Trim().Replace('/', FileSystemDefinition.DirectorySeparatorChar).Replace('\\', FileSystemDefinition.DirectorySeparatorChar).TrimFromStart("\\");
      foreach (char c in ourInvalidPathChars)
      {
        if (result.IndexOf(c) >= 0)
        {
          result = result.Replace(c, '_');
        }
      }
      return result;
    }

    [NotNull]
    private static IDictionary<string, string> GetEnvironmentContext()
    {
      IDictionary<string, string> dict = CreateContext();
      var dictionary = Environment.GetEnvironmentVariables();
      foreach (string key in dictionary.Keys)
      {
        // Environment values that are not strings are stored as empty strings.
        dict[key] = (dictionary[key] as string) ?? string.Empty;
      }
      
      return dict;
    }

    [CanBeNull]
    public SourceLocation GetFileLocation([NotNull] FileSystemPath srcPath)
    {
      if (srcPath.IsEmpty) return null;

      var context = CreateContextFromSourceName(srcPath);
      if (context == null) return null;
      // The environment comes first, so ini, variable and var1..varN entries override environment
      // variables with the same name.
      context = ContextCombine(GetEnvironmentContext(), context);
      
      if (context == null) return null;

      string localPath = GetVariableValue("SRCSRVTRG", context);
      if (localPath == null) return null;
      // An http or https target becomes an HTTP location. Its relative path is the normalized path
      // and query of the URL, and its getter ignores the cache directory and returns the URL. A
      // malformed URL gives null.
      if (localPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
          localPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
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

        var relativePath = NormalizeLocalPath(uri.PathAndQuery);
        return new SourceLocation(relativePath, SourceLocationKind.HTTP, cacheDirectory => localPath);
      }

      string sourceIndexCommand = GetVariableValue("SRCSRVCMD", context);
      // A non-empty SRCSRVCMD makes this an external command. The getter expands SRCSRVCMD again
      // with targ set to the cache directory it receives.
      if (!string.IsNullOrEmpty(sourceIndexCommand))
      {
        var relativePath = NormalizeLocalPath(localPath);
        return new SourceLocation(relativePath, SourceLocationKind.ExternalCommand, cacheDirectory => GetVariableValue("SRCSRVCMD", ContextCombine(context, "targ", cacheDirectory)));
      }

      // With no URL and no command, only an absolute target counts as a local file. A relative
      // target gives null.
      var fsLocalPath = FileSystemPath.TryParse(localPath);
      if (fsLocalPath.IsAbsolute)
      {
        return new SourceLocation(localPath, SourceLocationKind.LocalDisk, cacheDirectory => localPath);
      }

      return null;
    }

    public void WriteTo([NotNull] BinaryWriter writer)
    {
      writer.WriteStringDictionary(myIni);
      writer.WriteStringDictionary(myVariables);
      writer.WriteStringCollection(myFileComponents);
    }

    [NotNull]
    public static SrcSrvInfo ReadFrom([NotNull] BinaryReader reader)
    {
      var ini = reader.ReadStringDictionary();
      var variables = reader.ReadStringDictionary();
      var fileComponents = reader.ReadStringCollection();

      return new SrcSrvInfo(ini, variables, fileComponents);
    }

    /// <summary>
    /// Returns the first candidate index whose component path equals srcPath, or -1 when none does.
    /// </summary>
    private int GetIndexBySourceName([NotNull] FileSystemPath srcPath)
    {
      var possibleMappings = GetPossibleMappingForFileName(srcPath.Name);
      if (possibleMappings != null)
      {
        foreach (var index in possibleMappings)
        {
          if (srcPath.Equals(GetFileNameFromComponents(myFileComponents[index])))
          {
            return index;
          }
        }
      }

      return -1;
    }

    private static IDictionary<string, string> ContextCombine(IDictionary<string, string> context, string newKey, string newValue)
    {
      IDictionary<string, string> copy = CreateContext(context);
      // The copy is changed, never the input dictionary, so myInitialContext stays intact across
      // lookups.
      copy[newKey] = newValue;
      return copy;
    }
    
    private static IDictionary<string, string> ContextCombine(IDictionary<string, string> context, IEnumerable<KeyValuePair<string, string>> secondContext)
    {
      IDictionary<string, string> copy = CreateContext(context);
      foreach (var pair in secondContext)
      {
        copy[pair.Key] = pair.Value;
      }

      return copy;
    }

    private static IDictionary<string, string> CreateContext(IEnumerable<KeyValuePair<string, string>> contextSource = null)
    {
      // Every context is case-insensitive. A null source yields an empty dictionary.
      IDictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (contextSource == null) return result;
      
      foreach (var pair in contextSource)
      {
        result[pair.Key] = pair.Value;
      }
      
      return result;
    }

    [CanBeNull]
    private IDictionary<string, string> CreateContextFromSourceName([NotNull] FileSystemPath srcPath)
    {
      if (srcPath == null)
      {
        throw new ArgumentNullException("srcPath");
      }

      int index = GetIndexBySourceName(srcPath);
      if (index < 0) return null;
      
      // copy initial context
      IDictionary<string, string> newContext = CreateContext(myInitialContext);
      // fill specific context variables for the srcPath 
      var components = SplitComponents(myFileComponents[index]);
      // Fields are numbered from 1. For example, "c:\s\a.cs*P*trunk/a.cs" sets var1="c:\s\a.cs",
      // var2="P" and var3="trunk/a.cs".
      for (var i = 0; i < components.Length; i++)
      {
        newContext["var" + (i + 1)] = components[i];
      }
      return newContext;
    }
    
    // Below are the methods that are needed purely for the nice debug output
    public void DumpSelf(TextWriter writer, int indent, int maxComponentsToDump)
    {
      var ind = new string(' ', indent);
      writer.WriteLine(ind + "-- ini --");
      foreach (var pair in myIni)
      {
        writer.WriteLine(ind + "{0} = {1}", pair.Key, pair.Value);
      }
      writer.WriteLine(ind + "-- variables --");
      foreach (var pair in myVariables)
      {
        writer.WriteLine(ind + "{0} = {1}", pair.Key, pair.Value);
      }
      writer.WriteLine(ind + "-- components --");
      var count = 0;
      foreach (var value in myFileComponents)
      {
        writer.WriteLine(ind + value);
        count++;
        // The count is checked after printing, so with a limit of 2 three components are printed
        // before "...". A limit of zero or less prints all of them.
        if (maxComponentsToDump > 0 && count > maxComponentsToDump)
        {
          writer.WriteLine(ind + "...");
          return;
        }
      }
    }
  }
}
