/*
 * Defines the XAML file type on top of the XML type, registered for .xaml, .xamlx and .xoml. The
 * obsolete XamlExtension and XAML_EXTENSION hold the same value, so either gives the main
 * extension.
 */
using System;

namespace JetBrains.ProjectModel
{
  [ProjectFileTypeDefinition(Name)]
  public class XamlProjectFileType : XmlProjectFileType
  {
    public const string Name = "XAML";

    [Obsolete("Use XAML_EXTENSION instead")]
    public const string XamlExtension = ".xaml";

    public const string XAML_EXTENSION = @".xaml";

    public static readonly XamlProjectFileType Instance;

    private XamlProjectFileType()
      : base(Name, "Xaml", new[] { ".xaml", ".xamlx", ".xoml" })
    {
    }
    
    protected XamlProjectFileType(string name)
      : base(name)
    {
    }

    protected XamlProjectFileType(string name, string presentableName)
      : base(name, presentableName)
    {
    }
  }
}
