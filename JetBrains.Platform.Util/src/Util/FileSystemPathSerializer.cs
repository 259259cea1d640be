namespace JetBrains.Util
{
  using System.Windows.Markup;
  using JetBrains.Util.Reflection;

  /// <summary>
  /// Converts FileSystemPath instances to/from their string representations (used by Avalon/XAML markup language). 
  /// </summary>
  public class FileSystemPathSerializer : ValueSerializerBase<FileSystemPath>
  {
    /// <summary>
    /// Creates new instance of FileSystemPathSerializer.
    /// </summary>
    public FileSystemPathSerializer()
      : base(
      (context, path) => path.FullPath,
      (descriptorContext, value) => FileSystemPath.TryParse(value))
    {}
  }
}
