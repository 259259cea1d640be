/*
 * Keeps text values by name in key order and writes each as a Value element, with the name as its
 * Name attribute and the value as its text.
 */
using System.Collections.Generic;
using System.Xml;

namespace JetBrains.ActivityTracking.Sections
{
  /// <summary>
  /// Named text values; setting a name again replaces its value.
  /// </summary>
  public class MetadataSection : IActivitySection
  {
    private readonly SortedDictionary<string, string> myValues = new SortedDictionary<string, string>();

    public string this[string name]
    {
      get
      {
        string value;
        return myValues.TryGetValue(name, out value) ? value : null;
      }
      set { myValues[name] = value; }
    }

    public void WriteTo(XmlWriter writer)
    {
      foreach (var pair in myValues)
      {
        writer.WriteStartElement("Value");
        writer.WriteAttributeString("Name", pair.Key);
        // A value set to null is written as an empty element, the same as an empty string.
        writer.WriteString(pair.Value ?? "");
        writer.WriteEndElement();
      }
    }
  }
}
