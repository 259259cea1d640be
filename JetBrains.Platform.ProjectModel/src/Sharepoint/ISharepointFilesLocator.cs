using JetBrains.Util;

namespace JetBrains.ProjectModel.Sharepoint
{
  /// <summary>
  /// Where the installed SharePoint keeps its predefined files.
  /// </summary>
  public interface ISharepointFilesLocator
  {
    FileSystemPath WebConfigPath { get; }
    FileSystemPath PredefinedMasterFilesFolderPath { get; }
    FileSystemPath PredefinedResourcesFolderPath { get; }
    FileSystemPath PredefinedControlTemplatesPath { get; }
    FileSystemPath PredefinedLayoutsPath { get; }
  }
}
