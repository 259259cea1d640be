/*
 * Sealed fallback file type named "UNKNOWN". IsNullOrUnknown treats it like null, and GetFileType
 * returns it for unrecognised extensions.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public sealed class UnknownProjectFileType : ProjectFileType
  {
    public const string Name = "UNKNOWN";

    public static readonly UnknownProjectFileType Instance;

    private UnknownProjectFileType()
      : base(Name, "Unknown language")
    { }
  }
}
