/*
 * Keeps integer counts by name in a sorted dictionary and writes each as a Counter element with
 * Name and Count attributes, in key order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace JetBrains.ActivityTracking.Sections
{
  /// <summary>
  /// Named counts; a name not counted yet reads as zero.
  /// </summary>
  public class CountersSection : IActivitySection
  {
    /// <summary>
    /// Sorted so the XML lists counters in the same key order in every log.
    /// </summary>
    private readonly SortedDictionary<string, int> myCounters = new SortedDictionary<string, int>();

    public int this[string name]
    {
      get
      {
        int value;
        return myCounters.TryGetValue(name, out value) ? value : 0;
      }
      set { myCounters[name] = value; }
    }

    public void Increment(string name)
    {
      // An uncounted name reads as 0 through the getter, so its first Increment stores 1.
      this[name] = this[name] + 1;
    }

    public void WriteTo(XmlWriter writer)
    {
      foreach (var pair in myCounters)
      {
        writer.WriteStartElement("Counter");
        writer.WriteAttributeString("Name", pair.Key);
        // The invariant culture keeps the number's text independent of the machine's locale.
        writer.WriteAttributeString("Count", pair.Value.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
      }
    }
  }
}
