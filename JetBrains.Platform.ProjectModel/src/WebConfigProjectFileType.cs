/*
 * Defines the XML-based "Web.Config" file type. It is registered for the .config extension as a
 * whole, not for one file name. The protected constructors let derived types pass their own name
 * and presentable name.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class WebConfigProjectFileType : XmlProjectFileType
  {
    public const string Name = "Web.Config";

    public const string WEB_CONFIG_EXTENSION = @".config";

    public static readonly WebConfigProjectFileType Instance;

    private WebConfigProjectFileType()
      : base(Name, "Web Config", new[] { WEB_CONFIG_EXTENSION })
    {
    }


    protected WebConfigProjectFileType(string name)
      : base(name)
    {
    }

    protected WebConfigProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
