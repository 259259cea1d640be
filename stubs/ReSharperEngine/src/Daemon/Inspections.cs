// Stand-in (stubs/ReSharperEngine): the engine's few inspections of C# text.
// In a file as it is shown: empty catch clauses, TODO comments, using directives that repeat an earlier one.
// In solution-wide analysis: braces that do not pair up (an error). With the solution's usages: types never used.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.ReSharper.Daemon.UsageChecking;
using JetBrains.Util;

namespace JetBrains.ReSharper.Daemon
{
  internal static class Inspections
  {
    public const string EMPTY_CATCH = "EmptyCatchClause";
    public const string TODO = "TodoComment";
    public const string REDUNDANT_USING = "RedundantUsingDirective";
    public const string UNBALANCED_BRACES = "UnbalancedBraces";
    public const string UNUSED_TYPE = "UnusedType.Global";

    /// <summary>Id, severity and description of each inspection, for reports.</summary>
    public static readonly IDictionary<string, KeyValuePair<Severity, string>> Descriptions = new Dictionary<string, KeyValuePair<Severity, string>>
    {
      {EMPTY_CATCH, new KeyValuePair<Severity, string>(Severity.WARNING, "Empty catch clause")},
      {TODO, new KeyValuePair<Severity, string>(Severity.SUGGESTION, "TODO comment")},
      {REDUNDANT_USING, new KeyValuePair<Severity, string>(Severity.WARNING, "Redundant using directive")},
      {UNBALANCED_BRACES, new KeyValuePair<Severity, string>(Severity.ERROR, "Braces do not pair up")},
      {UNUSED_TYPE, new KeyValuePair<Severity, string>(Severity.WARNING, "Type is never used")},
    };

    private static readonly Regex ourEmptyCatch = new Regex(@"\bcatch\b\s*(\([^()]*\))?\s*\{\s*\}");
    private static readonly Regex ourTodo = new Regex(@"\bTODO\b\s*:?\s*(.*)", RegexOptions.IgnoreCase);
    private static readonly Regex ourUsing = new Regex(@"^[ \t]*using\s+(?:(\w+)\s*=\s*)?([\w.]+)\s*;", RegexOptions.Multiline);
    internal static readonly Regex TypeDeclaration = new Regex(@"\b(?:class|struct|interface|enum)\s+(\w+)");
    internal static readonly Regex Identifier = new Regex(@"\b[A-Za-z_]\w*\b");
    private static readonly Regex ourMain = new Regex(@"\bstatic\s+(?:void|int)\s+Main\s*\(");

    private static HighlightingInfo Info(string id, string message, int start, int end)
    {
      return new HighlightingInfo(id, Descriptions[id].Key, message, new TextRange(start, end));
    }

    public static IEnumerable<HighlightingInfo> RunLocal(CSharpText text)
    {
      foreach (Match match in ourEmptyCatch.Matches(text.Code))
        yield return Info(EMPTY_CATCH, "Empty catch clause: the exception is swallowed", match.Index, match.Index + match.Length);

      foreach (var comment in text.Comments)
      {
        Match match = ourTodo.Match(comment.Value);
        if (match.Success)
          yield return Info(TODO, "TODO: " + match.Groups[1].Value.TrimEnd('*', '/', ' ', '\r').Trim(), comment.Key.StartOffset, comment.Key.EndOffset);
      }

      var seen = new Dictionary<string, int>();
      foreach (Match match in ourUsing.Matches(text.Code))
      {
        string directive = match.Groups[1].Value + "=" + match.Groups[2].Value;
        int line = text.GetLine(match.Index);
        int firstLine;
        if (seen.TryGetValue(directive, out firstLine))
          yield return Info(REDUNDANT_USING, string.Format("Using directive is not required by the code: it repeats line {0}", firstLine), match.Groups[2].Index, match.Index + match.Length);
        else
          seen.Add(directive, line);
      }
    }

    /// <summary>Solution-wide analysis: an opening brace without its closing one, or the other way round.</summary>
    public static IEnumerable<HighlightingInfo> RunSolutionAnalysis(CSharpText text)
    {
      var open = new Stack<int>();
      for (int i = 0; i < text.Code.Length; i++)
      {
        if (text.Code[i] == '{')
          open.Push(i);
        else if (text.Code[i] == '}')
        {
          if (open.Count == 0)
            yield return Info(UNBALANCED_BRACES, "Unexpected '}'", i, i + 1);
          else
            open.Pop();
        }
      }
      foreach (int start in open.Reverse())
        yield return Info(UNBALANCED_BRACES, "'}' expected", start, start + 1);
    }

    /// <summary>
    /// Types declared here whose name occurs nowhere else in the analysed files. A file with an entry point (Main) declares
    /// what the program starts from: its types are used.
    /// </summary>
    public static IEnumerable<HighlightingInfo> RunGlobal(CSharpText text, GlobalUsageChecker usageChecker)
    {
      if (ourMain.IsMatch(text.Code))
        yield break;
      foreach (Match match in TypeDeclaration.Matches(text.Code))
      {
        Group name = match.Groups[1];
        if (usageChecker.GetUsageCount(name.Value) <= usageChecker.GetDeclarationCount(name.Value))
          yield return Info(UNUSED_TYPE, string.Format("Type '{0}' is never used", name.Value), name.Index, name.Index + name.Length);
      }
    }
  }
}
