using System.Xml;

namespace JetBrains.ActivityTracking.Sections
{
  /// <summary>
  /// A named part of an activity log; it writes itself into the log's XML form.
  /// </summary>
  public interface IActivitySection
  {
    void WriteTo(XmlWriter writer);
  }
}
