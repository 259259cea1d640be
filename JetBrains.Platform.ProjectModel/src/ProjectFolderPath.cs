/*
 * Describes a project folder by its short name and an optional referenced folder path. A null
 * reference is normalised to FileSystemPath.Empty, so IsVirtualPath and GetFolderLocation test
 * IsEmpty instead of null. A referenced path takes precedence over the parent's location. The two
 * serialisation methods write and read both values as plain strings.
 */
using System.Globalization;
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class ProjectFolderPath
  {
    public string ShortName { get; private set; }
    public FileSystemPath ReferencedFolderPath { get; private set; }
    public bool IsVirtualPath
    {
      get { return !ReferencedFolderPath.IsEmpty; }
    }

    public ProjectFolderPath(string shortName, [CanBeNull] FileSystemPath referencedFolderPath)
    {
      ShortName = shortName;
      ReferencedFolderPath = referencedFolderPath ?? FileSystemPath.Empty;
    }

    /// <summary>
    /// For a regular folder, the parent "C:\S\P" and short name "Src" give "C:\S\P\Src".
    /// </summary>
    internal FileSystemPath GetFolderLocation(IProjectItem projectItem)
    {
      if (!ReferencedFolderPath.IsEmpty)
        return ReferencedFolderPath;

      var parentFolder = projectItem.ParentFolder;
      if (parentFolder == null)
      {
        // After the assertion, the short name alone is returned as a path, so the method still
        // yields a value.
        Assertion.Fail("Regular folder should have parent folder");
        return new FileSystemPath(ShortName);
      }

      var folderLocation = parentFolder.Location;
      return folderLocation.Combine(ShortName);
    }

    public override string ToString()
    {
      return
        ((ReferencedFolderPath == null ? ShortName : ReferencedFolderPath.Combine(ShortName).FullPath)).ToString(CultureInfo.InvariantCulture);
    }

    public void WriteProjectItemPath(BinaryWriter writer, FileSystemPath baseLocation)
    {
      writer.Write(ShortName);
      // An empty reference is written as its FullPath and read back through the constructor, so
      // the empty-path form is kept across a write and read.
      writer.Write(ReferencedFolderPath.FullPath);
    }

    public static ProjectFolderPath ReadProjectItemPath(BinaryReader reader)
    {
      var shortName = reader.ReadString();
      var path = new FileSystemPath(reader.ReadString());
      return new ProjectFolderPath(shortName, path);
    }
  }
}
