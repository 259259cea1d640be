/*
 * Base for statistics entries with a key and name, deriving the chain of groups from the key's
 * dot-separated prefixes.
 */
using System.Collections.Generic;

namespace JetBrains.Util
{
  public abstract class StatisticsNode
  {
    private readonly string myKey;

    private readonly string myName;

    protected StatisticsNode(string key, string name)
    {
      myKey = key;
      myName = name;
    }

    public string Key { get { return myKey; } }

    /// <summary>
    /// E.g. key "A.B.C" yields groups "A", "A.B" and "A.B.C"; "A." yields "A" and "A.".
    /// </summary>
    public IEnumerable<StatisticsGroup> Groups
    {
      get
      {
        var index = -1;
        while (true)
        {
          index = myKey.IndexOf('.', index + 1);
          if (index == -1)
          {
            // last token maybe empty
            yield return new StatisticsGroup(myKey);
            yield break;
          }
          yield return new StatisticsGroup(myKey.Substring(0, index));
        }
      }
    }

    public string Name { get { return myName; } }
  }
}
