namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>
  /// The C# language version a project compiles with (/langversion).
  /// </summary>
  public enum VSCSharpLanguageVersion
  {
    Default,
    ISO_1,
    ISO_2,
    CSharp3,
    Latest,
  }
}
