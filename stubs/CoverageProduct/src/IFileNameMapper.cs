// Stand-in for the coverage product's document services: only what the add-in's coverage plug-in (051) calls.
namespace JetBrains.dotCover.DocumentServices.Interface
{
  /// <summary>
  /// Maps a local file name to the name a snapshot knows that file by; null when it knows no such file.
  /// </summary>
  public interface IFileNameMapper
  {
    /// <summary>
    /// Of several mappers of a snapshot, the one with the highest priority is asked first.
    /// </summary>
    int Priority { get; }

    string MapFileName(string fileName);
  }
}
