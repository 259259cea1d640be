using JetBrains.Annotations;

namespace JetBrains.SyneLio.Coverage
{
  /// <summary>
  /// An integration that can show coverage results in the other IDE product.
  /// </summary>
  public interface ICoverageProvider
  {
    /// <summary>
    /// Opens the coverage snapshot stored at the given location.
    /// </summary>
    void OpenSnapshot([CanBeNull] string snapshotLocation);
  }
}
