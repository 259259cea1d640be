/*
 * Describes one folder in an installation: an id, an optional source directory, a target directory
 * with its root, and the file items placed there. AssertValid checks the folder and then each
 * file. ToInstallationData wraps the folder in an InstallationData.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Install.InstallationData
{
  public class InstalledFolder
  {
    public string Id { get; set; }
    public FileSystemPath SourceDir2 { get; set; }

    public FileSystemPath TargetDir { get; set; }

    public InstallationTargetDirRoot TargetRoot { get; set; }

    /// <summary>
    /// Returns the live list itself, so callers add files through this property. There is no
    /// setter.
    /// </summary>
    [NotNull]
    public IList<InstalledFileItemBase> Files
    {
      get { return myFiles; }
    }

    /// <summary>
    /// Throws InvalidOperationException when the Id is empty, when there are no files, or when a
    /// source directory is set but is not absolute. A null SourceDir2 is accepted, and TargetDir
    /// and TargetRoot are not checked. The files are validated one by one, and the first failure is
    /// the one thrown.
    /// </summary>
    public void AssertValid()
    {
      if (StringUtil.IsEmpty(Id))
      {
        throw new System.InvalidOperationException(string.Format("The ID of a folder must not be empty."));
      }
      if (Files.Count == 0)
      {
        throw new System.InvalidOperationException(string.Format("The files collection of the folder {0} must not be empty.", Id));
      }

      if (SourceDir2 != null && !SourceDir2.IsAbsolute)
      {
        throw new System.InvalidOperationException(string.Format("The path of the folder {0} on the source system must be absolute.", Id));
      }

      CollectionUtil.ForEach(Files, file => file.AssertValid());
    }

    /// <summary>
    /// Return the corresponding InstallationData instance for this installed folder object.
    /// </summary>
    [NotNull]
    public InstallationData ToInstallationData()
    {
      return new InstallationData(this);
    }

    // in order to keep the order of the files we use a simple list here.
    private readonly IList<InstalledFileItemBase> myFiles = new List<InstalledFileItemBase>();
  }
}
