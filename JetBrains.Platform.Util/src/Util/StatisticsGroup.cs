/*
 * Identifies a statistics group by its dotted key, with equality and hashing both based on that
 * key alone.
 */
using System;
using JetBrains.UI.RichText;

namespace JetBrains.Util
{
  public class StatisticsGroup
  {
    private readonly string myKey;

    public StatisticsGroup(string key)
    {
      if (key == null) throw new ArgumentNullException("key");
      myKey = key;
    }

    public string Key { get { return myKey; } }

    public RichText ShortName
    {
      get
      {
        // ShortName is the text after the last dot, e.g. "Collections.SlruCache" gives
        // "SlruCache"; a key without a dot is returned whole.
        var index = myKey.LastIndexOf('.');
        if (index == -1) return myKey;
        return myKey.Substring(index + 1);
      }
    }

    public bool Equals(StatisticsGroup obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      return Equals(obj.myKey, myKey);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // An exact type check, so a derived object never equals a StatisticsGroup.
      if (obj.GetType() != typeof (StatisticsGroup)) return false;
      return Equals((StatisticsGroup) obj);
    }

    public override int GetHashCode()
    {
      return myKey.GetHashCode();
    }
  }
}
