// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// The check-in note values given with a check-in or shelveset; kept as &lt;note name="..."&gt;value&lt;/note&gt; elements.
  /// </summary>
  public class CheckinNote
  {
    public CheckinNote(CheckinNoteFieldValue[] values)
    {
      Values = values;
    }

    public CheckinNoteFieldValue[] Values { get; private set; }

    internal static IEnumerable<XElement> ToXml(CheckinNote note)
    {
      return note == null ? Enumerable.Empty<XElement>() : note.Values.Select(value => new XElement("note", new XAttribute("name", value.Name), value.Value));
    }

    internal static CheckinNote FromXml(XElement parent)
    {
      var values = parent.Elements("note").Select(note => new CheckinNoteFieldValue((string) note.Attribute("name"), note.Value)).ToArray();
      return values.Length == 0 ? null : new CheckinNote(values);
    }
  }
}
