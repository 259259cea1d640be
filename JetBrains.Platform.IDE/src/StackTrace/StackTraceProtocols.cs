/*
 * Scheme names plus their delimiter; joining a name with the delimiter gives a prefix such as
 * "projectfile:".
 */
namespace JetBrains.IDE.StackTrace
{
  public static class StackTraceProtocols
  {
    public const string OrdinalFileProtocol = "ordinalfile";
    public const string ProjectFileProtocol = "projectfile";
    public const string XmlDocProtocol = "xmldocids";
    public const string SchemeDelimiter = ":";
  }
}
