/*
 * Defines the VB.NET file type, named "VBASIC", tied to the Vbnet edition and registered for the
 * .vb extension. The protected constructors let subclasses supply their own names.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name, Edition = "Vbnet")]
  public class VBProjectFileType : KnownProjectFileType
  {
    public const string Name = "VBASIC";

    public const string VB_EXTENSION = @".vb";

    public static readonly VBProjectFileType Instance;

    private VBProjectFileType()
      : base(Name, "VB.NET", new[] { VB_EXTENSION })
    { }

    protected VBProjectFileType(string name)
      : base(name)
    { }

    protected VBProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    { }
  }
}
