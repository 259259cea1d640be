// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
// Work items are kept by the stand-in server as workitems/<id>.xml in its folder; its team projects are the folders in
// projects/ (a check-in of the first item below $/<name> makes one).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  public class WorkItemStore
  {
    private readonly TeamFoundationServer myServer;

    public WorkItemStore(TeamFoundationServer server)
    {
      server.EnsureAuthenticated();
      myServer = server;
    }

    internal string Folder(string name)
    {
      return Directory.CreateDirectory(Path.Combine(myServer.Uri.LocalPath, name)).FullName;
    }

    public ProjectCollection Projects
    {
      get { return new ProjectCollection(Directory.GetDirectories(Folder("projects")).OrderBy(dir => dir).Select(dir => new Project(this, Path.GetFileName(dir)))); }
    }

    public WorkItem GetWorkItem(int id)
    {
      string file = Path.Combine(Folder("workitems"), id + ".xml");
      if (!File.Exists(file))
        throw new TeamFoundationServerException("Work item " + id + " does not exist.");
      return new WorkItem(this, XElement.Load(file));
    }

    /// <summary>
    /// Runs a work item query: SELECT ... FROM WorkItems [WHERE [field] op value (AND|OR [field] op value)...]
    /// [ORDER BY [field] [ASC|DESC]]; op is =, &lt;&gt;, &lt;, &gt;, &lt;=, &gt;= or CONTAINS, a value is 'text', a number, @me or
    /// an @name from the context. AND binds before OR.
    /// </summary>
    public WorkItemCollection Query(string wiql, IDictionary context)
    {
      Match query = Regex.Match(wiql, @"^\s*SELECT\s.*?\sFROM\s+WorkItems\s*(?:WHERE\s(?<where>.*?))?\s*(?:ORDER\s+BY\s+\[(?<order>[^\]]+)\](?:\s+(?<dir>ASC|DESC))?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      if (!query.Success)
        throw new TeamFoundationServerException("The work item query is not understood: " + wiql);

      // each OR branch is a list of clauses that must all hold
      var branches = new List<List<Func<WorkItem, bool>>> {new List<Func<WorkItem, bool>>()};
      string rest = query.Groups["where"].Value.Trim();
      var clause = new Regex(@"^\[(?<field>[^\]]+)\]\s*(?<op><>|<=|>=|=|<|>|CONTAINS\b)\s*(?<value>'(?:[^']|'')*'|@\w+|-?\d+)\s*(?:(?<join>AND|OR)\b\s*)?", RegexOptions.IgnoreCase);
      while (rest.Length > 0)
      {
        Match clauseMatch = clause.Match(rest);
        if (!clauseMatch.Success)
          throw new TeamFoundationServerException("The work item query is not understood at: " + rest);
        string field = clauseMatch.Groups["field"].Value, op = clauseMatch.Groups["op"].Value.ToUpperInvariant();
        string value = GetValue(clauseMatch.Groups["value"].Value, context);
        branches.Last().Add(item => Holds(item[field], op, value));
        if (clauseMatch.Groups["join"].Value.Equals("OR", StringComparison.OrdinalIgnoreCase))
          branches.Add(new List<Func<WorkItem, bool>>());
        rest = rest.Substring(clauseMatch.Length);
      }

      IEnumerable<WorkItem> items = Directory.GetFiles(Folder("workitems"), "*.xml").Select(file => new WorkItem(this, XElement.Load(file)))
        .Where(item => branches.Any(branch => branch.All(holds => holds(item))));
      string order = query.Groups["order"].Success ? query.Groups["order"].Value : "System.Id";
      items = items.OrderBy(item => item[order], Comparer<string>.Create(Compare)).ToList();
      if (query.Groups["dir"].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase))
        items = items.Reverse();
      return new WorkItemCollection(items.ToList());
    }

    private static string GetValue(string token, IDictionary context)
    {
      if (token.StartsWith("'"))
        return token.Substring(1, token.Length - 2).Replace("''", "'");
      if (!token.StartsWith("@"))
        return token;
      string name = token.Substring(1);
      if (context != null && context.Contains(name))
        return Convert.ToString(context[name]);
      if (name.Equals("me", StringComparison.OrdinalIgnoreCase))
        return Environment.UserName;
      throw new TeamFoundationServerException("The work item query names " + token + ", which the context does not give.");
    }

    private static bool Holds(string actual, string op, string value)
    {
      if (op == "CONTAINS")
        return actual.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
      int comparison = Compare(actual, value);
      switch (op)
      {
        case "=": return comparison == 0;
        case "<>": return comparison != 0;
        case "<": return comparison < 0;
        case ">": return comparison > 0;
        case "<=": return comparison <= 0;
        default: return comparison >= 0;
      }
    }

    /// <summary>
    /// Numbers compare as numbers, anything else as text without case.
    /// </summary>
    private static int Compare(string x, string y)
    {
      long xNumber, yNumber;
      if (long.TryParse(x, out xNumber) && long.TryParse(y, out yNumber))
        return xNumber.CompareTo(yNumber);
      return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }
  }
}
