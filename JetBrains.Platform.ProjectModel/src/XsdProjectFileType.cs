/*
 * Defines the XML Schema file type, named "XSD", on top of the XML type and registered for the
 * .xsd extension. The protected constructors let subclasses supply their own names.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class XsdProjectFileType : XmlProjectFileType
  {
    public const string Name = "XSD";

    public const string XSD_EXTENSION = @".xsd";

    public static readonly XsdProjectFileType Instance;

    private XsdProjectFileType()
      : base(Name, "Xml Schema Definition (XSD)", new []{XSD_EXTENSION})
    {
    }


    protected XsdProjectFileType(string name)
      : base(name)
    {
    }

    protected XsdProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
