/*
 * Defines the MSTest accessor project file type, named "MSTestAccessor" and registered for the
 * .accessor extension. The protected constructors let derived types pass their own name and
 * presentable name.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class MSTestAccessorProjectFileType : KnownProjectFileType
  {
    public const string Name = "MSTestAccessor";

    public static readonly MSTestAccessorProjectFileType Instance;

    private MSTestAccessorProjectFileType()
      : base(Name, "MSTest Accessor", new[] { ".accessor" })
    { }

    protected MSTestAccessorProjectFileType(string name)
      : base(name)
    { }

    protected MSTestAccessorProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    { }
  }
}
