/*
 * Defines the XML-based "Resw" file type for .resw files. It shares the presentable name "Resource
 * File" with the Resx type, so only Name tells the two apart.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class ReswProjectFileType : XmlProjectFileType
  {
    public const string Name = "Resw";

    public const string RESW_FILE_EXTENSION = @".resw";

    public static readonly ReswProjectFileType Instance;

    private ReswProjectFileType()
      : base(Name, "Resource File", new[] { RESW_FILE_EXTENSION })
    {
    }


    protected ReswProjectFileType(string name)
      : base(name)
    {
    }

    protected ReswProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
