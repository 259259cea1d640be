/*
 * Defines the C# Razor file type, "RAZOR_CSHARP", shown as "C# HTML" and tied to the Csharp
 * edition for .cshtml files. As a subclass of the Razor type, it passes IsProjectFileType and Is
 * checks made against Razor and HTML file types.
 */
namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name, Edition = "Csharp")]
  public class RazorCSharpProjectFileType : RazorProjectFileType
  {
    public const string Name = "RAZOR_CSHARP";

    /// <summary>
    /// .cshtml file extension.
    /// </summary>
    public const string RazorCSharpExtension = ".cshtml";

    public static readonly RazorCSharpProjectFileType Instance;

    private RazorCSharpProjectFileType()
      : base(Name, "C# HTML", new[] { RazorCSharpExtension })
    {
    }

    protected RazorCSharpProjectFileType(string name)
      : base(name)
    {
    }

    protected RazorCSharpProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
