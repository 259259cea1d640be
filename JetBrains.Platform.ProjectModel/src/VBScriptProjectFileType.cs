/*
 * Defines the VBScript file type, named "VBS" and registered for the .vbs extension. The protected
 * constructors let derived types pass their own name and presentable name.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class VBScriptProjectFileType : KnownProjectFileType
  {
    public const string Name = "VBS";

    public const string VBS_EXTENSION = @".vbs";

    public static readonly VBScriptProjectFileType Instance;

    private VBScriptProjectFileType()
      : base(Name, "VBSript", new[] { VBS_EXTENSION })
    {
    }

    protected VBScriptProjectFileType(string name)
      : base(name)
    {
    }

    protected VBScriptProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
