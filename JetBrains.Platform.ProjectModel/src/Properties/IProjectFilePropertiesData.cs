namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// The data a project file carries in its project (item kind, subtype, custom tool, dependency).
  /// </summary>
  public interface IProjectFilePropertiesData
  {
    bool IsHidden { get; set; }
    ItemSubType SubType { get; set; }
    bool IsDesignTimeBuildInput { get; set; }
    bool IsCustomToolOutput { get; set; }
    string CustomTool { get; set; }
    string CustomToolNamespace { get; set; }
    string CustomToolOutput { get; set; }
    BuildAction BuildAction { get; set; }
    string DependsUponItemName { get; set; }
    bool IsSdkReferenceContent { get; set; }
  }
}
