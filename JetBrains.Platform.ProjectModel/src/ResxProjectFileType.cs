/*
 * Defines the XML-based "Resx" file type for .resx files. It shares the presentable name "Resource
 * File" with the Resw type, so only Name tells the two apart.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class ResxProjectFileType : XmlProjectFileType
  {
    public const string Name = "Resx";

    public const string RESX_FILE_EXTENSION = @".resx";

    public static readonly ResxProjectFileType Instance;

    private ResxProjectFileType()
      : base(Name, "Resource File", new[] { RESX_FILE_EXTENSION })
    {
    }


    protected ResxProjectFileType(string name)
      : base(name)
    {
    }

    protected ResxProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
