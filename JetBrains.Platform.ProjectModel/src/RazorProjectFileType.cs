/*
 * Defines the Razor HTML file type on top of the HTML type. Its own private constructor registers
 * no extensions. The protected constructor that takes extensions lets subtypes such as the C#
 * Razor type supply theirs.
 */
using System.Collections.Generic;

namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class RazorProjectFileType : HtmlProjectFileType
  {
    public const string Name = "RAZOR";

    public static readonly RazorProjectFileType Instance;

    private RazorProjectFileType()
      : base(Name, "Razor HTML")
    {
    }

    protected RazorProjectFileType(string name)
      : base(name)
    {
    }

    protected RazorProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }

    protected RazorProjectFileType(string name, string presentableName, IEnumerable<string> extensions)
      : base(name, presentableName, extensions)
    {
    }
  }
}
