/*
 * Declares a static DumpObjectSimple method whose body writes nothing to the given XmlWriter.
 */
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Components
{
  public static class Dumping
  {
    public static void DumpObjectSimple(object o, System.Xml.XmlWriter writer)
    {
    }
  }
}
