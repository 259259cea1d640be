namespace JetBrains.Util
{
  using JetBrains.Util.Reflection;

  /// <summary>
  /// Converts FileSystemPath instances from serialized strings and vice versa.
  /// </summary>
  public class FileSystemPathConverter : TypeConverterBase<FileSystemPath>
  {
    /// <summary>
    /// Creates new instance of FileSystemPathConverter.
    /// </summary>
    public FileSystemPathConverter()
      : base(
      (context, info, value) => value.FullPath,
      (descriptorContext, cultureInfo, value) => FileSystemPath.TryParse(value))
    {
    }
  }
}
