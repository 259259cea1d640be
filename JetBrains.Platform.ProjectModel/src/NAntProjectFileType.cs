/*
 * Defines the NAnt build script file type, named "NAnt", as a build-script type registered for the
 * .build extension. The protected constructors let subclasses supply their own names.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class NAntProjectFileType : BuildScriptProjectFileType
  {
    public const string Name = "NAnt";
    public const string Extension = ".build";

    public static readonly NAntProjectFileType Instance;

    private NAntProjectFileType()
      : base(Name, "NAnt build script", new[] { Extension })
    {
    }

    protected NAntProjectFileType(string name)
      : base(name)
    {
    }

    protected NAntProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
