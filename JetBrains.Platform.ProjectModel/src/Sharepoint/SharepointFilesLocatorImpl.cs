/*
 * Locates a local SharePoint installation and exposes well-known paths inside it. The root is
 * searched for lazily on first access to any path property, under a lock, and the result is kept
 * for the life of the component, including a failure to find one. When no installation is found,
 * every path is FileSystemPath.Empty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Sharepoint
{
  [ShellComponent]
  public class SharepointFilesLocatorImpl : ISharepointFilesLocator
  {
    private FileSystemPath myRootPath;
    private FileSystemPath myWebConfigPath;
    private FileSystemPath myPredefinedMasterFilesFolderPath;
    private FileSystemPath myPredefinedResourcesFolderPath;
    private FileSystemPath myPredefinedControlTemplatesPath;
    private FileSystemPath myPredefinedLayoutsPath;

    /// <summary>
    /// Yields the Program Files folder reported by the environment. When replacing "Program Files
    /// (x86)" with "Program Files" changes that path, the replaced path is also yielded, so a
    /// 32-bit process on a 64-bit system searches both folders.
    /// </summary>
    private static IEnumerable<string> GetProgramFilesFolders()
    {
      string programFiles86Folder = System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.ProgramFiles);

      yield return programFiles86Folder;

      string programFiles64Folder = programFiles86Folder.Replace("Program Files (x86)", "Program Files");
      if (programFiles64Folder != programFiles86Folder)
        yield return programFiles64Folder;
    }

    protected virtual void InitilizeIfNecessary()
    {
      lock (myLockObject)
      {
        // A null root means not yet initialized; after the search it holds the found folder or
        // Empty, so later calls return here at once.
        if (myRootPath != null)
          return;

        myRootPath = InitializeRootPath();

        if (myRootPath.IsEmpty)
        {
          myWebConfigPath = FileSystemPath.Empty;
          myPredefinedControlTemplatesPath = FileSystemPath.Empty;
          myPredefinedMasterFilesFolderPath = FileSystemPath.Empty;
          myPredefinedResourcesFolderPath = FileSystemPath.Empty;
          myPredefinedLayoutsPath = FileSystemPath.Empty;
        }
        else
        {
          myWebConfigPath = myRootPath.Combine("CONFIG\\web.config");
          myPredefinedControlTemplatesPath = myRootPath.Combine("TEMPLATE\\CONTROLTEMPLATES");
          myPredefinedLayoutsPath = myRootPath.Combine("TEMPLATE\\Layouts");
          myPredefinedMasterFilesFolderPath = myRootPath.Combine("TEMPLATE\\GLOBAL");
          myPredefinedResourcesFolderPath = myRootPath.Combine("CONFIG\\Resources");
        }
      }
    }

    /// <summary>
    /// Returns the first version folder under Common Files\Microsoft Shared\web server extensions
    /// that has no extension, parses as an integer and contains TEMPLATE\GLOBAL\default.master.
    /// Folders are checked in the order Directory.GetDirectories lists them. For example, a folder
    /// named 14 with that file qualifies, while 14.old is skipped for its extension.
    /// </summary>
    protected virtual FileSystemPath InitializeRootPath()
    {
      foreach (var programFilesFolder in GetProgramFilesFolders())
      {
        FileSystemPath webExtensionsFolder =
          new FileSystemPath(programFilesFolder).Combine("Common Files\\Microsoft Shared\\web server extensions\\");
        if (webExtensionsFolder.ExistsDirectory)
        {
          foreach (string versionFolder in Directory.GetDirectories(webExtensionsFolder.FullPath))
          {
            FileSystemPath versionFolderPath = new FileSystemPath(versionFolder);
            int version;
            if (string.IsNullOrEmpty(versionFolderPath.ExtensionNoDot) &&
                int.TryParse(versionFolderPath.Name, NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out version))
            {
              FileSystemPath masterPageFilePath = versionFolderPath.Combine("TEMPLATE\\GLOBAL\\default.master");
              if (masterPageFilePath.ExistsFile)
              {
                return versionFolderPath;
              }
            }
          }
          
        }
      }
      return FileSystemPath.Empty;
    }

    /// <summary>
    /// Each path getter runs the lazy initialization before returning its field.
    /// </summary>
    public FileSystemPath WebConfigPath
    {
      get
      {
        InitilizeIfNecessary();

        return myWebConfigPath;
      }
    }

    public FileSystemPath PredefinedMasterFilesFolderPath
    {
      get
      {
        InitilizeIfNecessary();

        return myPredefinedMasterFilesFolderPath;
      }
    }

    public FileSystemPath PredefinedResourcesFolderPath
    {
      get
      {
        InitilizeIfNecessary();

        return myPredefinedResourcesFolderPath;
      }
    }

    public FileSystemPath PredefinedControlTemplatesPath
    {
      get
      {
        InitilizeIfNecessary();

        return myPredefinedControlTemplatesPath;
      }
    }

    public FileSystemPath PredefinedLayoutsPath
    {
      get
      {
        InitilizeIfNecessary();

        return myPredefinedLayoutsPath;
      }
    }


    /// <summary>
    /// Guards the lazy initialization in InitilizeIfNecessary so the root search and path setup
    /// happen once.
    /// </summary>
    private readonly object myLockObject = new object();
  }
}
