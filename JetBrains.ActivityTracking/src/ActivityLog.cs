using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.ActivityTracking.Sections;

namespace JetBrains.ActivityTracking
{
  /// <summary>
  /// What one session of activity tracking collected: metadata about the session and named
  /// sections of statistics. A log can itself be a section of another log.
  /// </summary>
  public class ActivityLog : IActivitySection
  {
    private readonly Dictionary<string, IActivitySection> mySections = new Dictionary<string, IActivitySection>();

    public readonly MetadataSection Metadata = new MetadataSection();

    /// <summary>The section under the name, or null; setting replaces it.</summary>
    public IActivitySection this[string name]
    {
      get
      {
        IActivitySection section;
        return mySections.TryGetValue(name, out section) ? section : null;
      }
      set { mySections[name] = value; }
    }

    /// <summary>The section of the given kind under the name, made when there is none.</summary>
    public T GetOrCreate<T>(string name) where T : class, IActivitySection, new()
    {
      var section = this[name] as T;
      if (section == null)
        this[name] = section = new T();
      return section;
    }

    public void WriteTo(XmlWriter writer)
    {
      writer.WriteStartElement("Metadata");
      Metadata.WriteTo(writer);
      writer.WriteEndElement();
      foreach (var pair in mySections)
      {
        writer.WriteStartElement("Section");
        writer.WriteAttributeString("Name", pair.Key);
        pair.Value.WriteTo(writer);
        writer.WriteEndElement();
      }
    }
  }
}
