using System.Collections.Generic;
using System.Xml;

namespace JetBrains.ActivityTracking.Sections
{
  /// <summary>
  /// A list of sections of one kind, written in the order they were added.
  /// </summary>
  public class ListSection<T> : List<T>, IActivitySection where T : IActivitySection
  {
    public void WriteTo(XmlWriter writer)
    {
      foreach (T item in this)
      {
        writer.WriteStartElement("Item");
        item.WriteTo(writer);
        writer.WriteEndElement();
      }
    }
  }
}
