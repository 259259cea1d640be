/*
 * Turns each InstallFileAttribute into an InstalledFolder. It resolves the attribute's source path
 * under its source root for the given assembly, then describes every match as a file placed under
 * the attribute's target root and relative directory.
 */
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Install
{
  [AssemblyAttributeInstaller(typeof (InstallFileAttribute), InstallerVsVersionAffinity.Neutral)]
  public class FileInstaller : IAssemblyAttributeInstaller<InstallFileAttribute>
  {
    InstallationData.InstallationData IAssemblyAttributeInstaller<InstallFileAttribute>.Install([NotNull] Installer installer, Assembly assembly, [NotNull] InstallFileAttribute attribute)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      if (attribute == null)
        throw new ArgumentNullException("attribute");

      var item = new InstalledFolder {Id = attribute.Id, TargetRoot = attribute.TargetRoot, TargetDir = attribute.TargetRelativeDir};
      var filesFound = installer.SourceFoldersResolver.
                             FindFilesUnderRoot(attribute.SourceRoot, attribute.SourceRelativePath, assembly.GetNameInfo());
      // Every matched file must sit in one directory. No matches, or matches spread across several
      // directories, makes Single throw with the corresponding message.
      item.SourceDir2 = filesFound.Select(file => file.Directory).Distinct()
        .Single("Unexpected: there were no files found.", string.Format("Unexpected: the files matching the mask {0} belong to different directories.",attribute.SourceRelativePath.QuoteIfNeeded())); ;
                       
      // Only bare file names are recorded, relative to the single SourceDir2 chosen above.
      item.Files.AddRange(filesFound.Select(file => new InstalledFile(file.Name)))
        ;

      return item.ToInstallationData();
    }
  }
}
