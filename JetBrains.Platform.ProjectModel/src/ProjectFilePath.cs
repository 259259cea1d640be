/*
 * Records where a project file lives in one of three forms: a bare short name resolved against the
 * parent folder, an absolute path (used for linked files or when there is no parent), or a
 * relative path kept with its absolute path. Create picks the form from the path and the parent
 * folder. GetFullPath turns any form into a location for a given item. WriteProjectItemPath and
 * ReadProjectItemPath store the short name and absolute path as two strings relative to a base
 * location.
 */
using System.Globalization;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class ProjectFilePath
  {
    private readonly FileSystemPath myAbsolutePath; // Can be null
    private readonly string myShortName; // Can be null
    private readonly FileSystemPath myRelativePath; // Can be null
    private readonly bool myIsLinked;

    private ProjectFilePath([CanBeNull] string shortName)
    {
      myShortName = shortName;
    }

    private ProjectFilePath([CanBeNull] FileSystemPath absolutePath, bool isLinked)
    {
      myIsLinked = isLinked;
      myAbsolutePath = absolutePath;
    }

    private ProjectFilePath(FileSystemPath relativePath, FileSystemPath absolutePath)
    {
      myRelativePath = relativePath;
      myAbsolutePath = absolutePath;
    }

    public bool IsLinked
    {
      get { return myIsLinked; }
    }

    /// <summary>
    /// The absolute path wins when present. Without a parent, the short name alone becomes the
    /// path. Otherwise the short name is combined with the parent's location.
    /// </summary>
    internal FileSystemPath GetFullPath(IProjectItem projectItem)
    {
      if (myAbsolutePath != null)
        return myAbsolutePath;

      var parentFolder = projectItem.ParentFolder;
      if (parentFolder == null)
        return new FileSystemPath(myShortName);

      if (myRelativePath != null)
        return parentFolder.Location.CombineWithShortName(myShortName);

      return parentFolder.Location.CombineWithShortName(myShortName);
    }

    /// <summary>
    /// For forms holding an absolute path, the short name is taken from that path's last segment,
    /// because myShortName is null in those forms.
    /// </summary>
    public string FileShortName
    {
      get
      {
        if (myAbsolutePath != null)
          return myAbsolutePath.Name;
        return myShortName;
      }
    }

    /// <summary>
    /// Example with a parent at C:\S\P: "C:\S\P\a.cs" is stored as short name "a.cs".
    /// "C:\S\P\Sub\b.cs" is stored as relative "Sub\b.cs" plus its absolute path. "C:\X\c.cs" is
    /// stored as a linked absolute path. A relative input is kept as a short name holding its full
    /// text, and with no parent the path is kept absolute and unlinked.
    /// </summary>
    public static ProjectFilePath Create([NotNull] FileSystemPath path, [CanBeNull] IProjectFolder parentFolder)
    {
      if (parentFolder == null)
        return new ProjectFilePath(path, false);

      if (path.IsAbsolute)
      {
        FileSystemPath folderLocation = parentFolder.Location;
        if (!folderLocation.IsPrefixOf(path))
          return new ProjectFilePath(path, true);

        if (folderLocation == path.Directory)
          return new ProjectFilePath(path.Name);

        return new ProjectFilePath(path.ConvertToRelativePath(parentFolder.Location), path);
      }

      return new ProjectFilePath(path.FullPath);
    }

    public override string ToString()
    {
      return (myAbsolutePath == null ? myShortName : myAbsolutePath.Combine(myShortName).FullPath).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes exactly two strings: the short name (empty when null), then the absolute path made
    /// relative to baseLocation when it lies under it, or empty when there is no absolute path.
    /// </summary>
    public void WriteProjectItemPath(BinaryWriter writer, FileSystemPath baseLocation)
    {
      writer.Write(myShortName ?? "");

      var path = ((myAbsolutePath == null) ? "" : (
        baseLocation.IsPrefixOf(myAbsolutePath)
        ? myAbsolutePath.ConvertToRelativePath(baseLocation)
        : myAbsolutePath
        ).FullPath);

      writer.Write(path);
    }

    /// <summary>
    /// A non-empty second string is resolved against baseLocation when relative and always comes
    /// back through the linked constructor. An empty one yields the short-name form.
    /// </summary>
    public static ProjectFilePath ReadProjectItemPath(BinaryReader reader, FileSystemPath baseLocation)
    {
      var shortName = reader.ReadString();
      var path = reader.ReadString();
      if (!path.IsNullOrEmpty())
      {
        var fsPath = new FileSystemPath(path);
        if (!fsPath.IsAbsolute)
          fsPath = baseLocation.Combine(fsPath);

        return new ProjectFilePath(fsPath, true);
      }

      return new ProjectFilePath(shortName);
    }
  }
}
