/*
 * Holds the per-file settings that the updater copies onto a project file: hidden state, subtype,
 * build action, custom tool settings, dependency and design-time flags. The default constructor
 * starts every string as empty, every flag as false and both enums at UNKNOWN. The second
 * constructor overrides only the build action. Because the updater assigns all of these properties
 * together, applying such a descriptor also resets every other property to these defaults.
 */
using JetBrains.ProjectModel.Properties;

namespace JetBrains.ProjectModel.Update {
  public interface IProjectFilePropertiesDescriptor {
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

  public class ProjectFilePropertiesDescriptor : IProjectFilePropertiesDescriptor, IProjectFilePropertiesData {
    public bool IsHidden { get; set; }
    public ItemSubType SubType { get; set; }
    public bool IsDesignTimeBuildInput { get; set; }
    public bool IsCustomToolOutput { get; set; }
    public string CustomTool { get; set; }
    public string CustomToolNamespace { get; set; }
    public string CustomToolOutput { get; set; }
    public BuildAction BuildAction { get; set; }
    public string DependsUponItemName { get; set; }
    public bool IsSdkReferenceContent { get; set; }

    public ProjectFilePropertiesDescriptor() {
      SubType = ItemSubType.UNKNOWN;
      BuildAction = BuildAction.UNKNOWN;
      IsHidden = false;
      IsSdkReferenceContent = false;
      IsCustomToolOutput = false;
      IsDesignTimeBuildInput = false;
      CustomTool = string.Empty;
      CustomToolNamespace = string.Empty;
      CustomToolOutput = string.Empty;
      DependsUponItemName = string.Empty;
    }

    public ProjectFilePropertiesDescriptor(BuildAction buildAction) : this() {
      BuildAction = buildAction;
    }
  }
}
