/*
 * Installs a directory tree from the references directories as a set of installed folders, driven
 * by an InstallFromReferencesDirectoryAttribute on an assembly. Install finds the source root for
 * the assembly, appends the attribute's relative source directory and walks the tree. Each folder
 * with visible files becomes one InstalledFolder, mapped to the same relative path under the
 * attribute's target directory. No registry entries are produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.Metadata.Utils;

namespace JetBrains.Application.Install
{
  [AssemblyAttributeInstaller(typeof (InstallFromReferencesDirectoryAttribute), InstallerVsVersionAffinity.Neutral)]
  public class DirectoryInstaller : IAssemblyAttributeInstaller<InstallFromReferencesDirectoryAttribute>
  {
    #region IAssemblyAttributeInstaller<InstallFromReferencesDirectoryAttribute> Members

    InstallationData.InstallationData IAssemblyAttributeInstaller<
                                        InstallFromReferencesDirectoryAttribute>.Install(Installer installer,
                                                                                         Assembly assembly,
                                                                                         InstallFromReferencesDirectoryAttribute
                                                                                           attribute)
    {
      var folders = new List<InstalledFolder>();
      var shellDir = installer.SourceFoldersResolver.GetRootDirectory(InstallationSourceDirRoot2.ReferencesDirectories, assembly.GetNameInfo());
      ProcessDirectoriesRecursively(folders, attribute, shellDir.Combine(attribute.SourceRelativeDir), FileSystemPath.Empty);
      return new InstallationData.InstallationData(new InstalledRegistry(), folders.ToArray());
    }

    /// <summary>
    /// Recurses depth-first, with localPath tracking the position relative to the source root
    /// starting from empty; each parent is added before its children.
    /// </summary>
    private static void ProcessDirectoriesRecursively(
      ICollection<InstalledFolder> result,
      InstallFromReferencesDirectoryAttribute attr,
      FileSystemPath directory,
      FileSystemPath localPath)
    {
      var directories = directory.GetChildDirectories().ToList();
      var files =
        directory.GetChildFiles().Where(file => (file.GetAttributes() & FileAttributes.Hidden) == 0).ToList();
      // A folder with neither visible files nor subfolders aborts the whole install. Hidden
      // subfolders still count here, although they are not walked.
      if (files.IsEmpty() && directories.IsEmpty())
      {
        var exception =
          new InvalidOperationException(
            string.Format("Cannot install an empty directory {0}.", directory.Name.QuoteIfNeeded()));
        throw exception;
      }
      // A folder that holds only subfolders adds no entry of its own.
      if (!files.IsEmpty())
      {
        // The Id joins the attribute's Id to the relative path, turning separators into dots and
        // spaces into underscores. For example, localPath "Sub Dir/x" gives the attribute's Id
        // followed by ".Sub_Dir.x".
        var installedDirectory = new InstalledFolder
                                   {
                                     SourceDir2 = directory,
                                     TargetRoot = attr.TargetRoot,
                                     TargetDir = attr.TargetRelativeDir.Combine(localPath),
                                     Id = attr.Id + '.' + localPath.FullPath.Replace('/', '.').Replace('\\', '.').Replace(' ', '_')
                                   };
        installedDirectory.Files.AddRange(files.Select(file => new InstalledFile(file.Name)));
        result.Add(installedDirectory);
      }

      foreach (var subDirectory in directories)
      {
        // Hidden subfolders and everything under them are skipped.
        if ((subDirectory.GetAttributes() & FileAttributes.Hidden) == 0)
        {
          ProcessDirectoriesRecursively(result, attr, subDirectory, localPath.Combine(subDirectory.Name));
        }
      }
    }

    #endregion
  }
}
