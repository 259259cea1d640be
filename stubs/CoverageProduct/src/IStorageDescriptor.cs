// Stand-in for the coverage product's snapshot storage API: only what the add-in's coverage plug-in (051) names.
namespace JetBrains.Profiler.Snapshot.Interface.Storage
{
  /// <summary>
  /// Where a snapshot is stored; one per opened snapshot, so plug-ins may key what they keep per snapshot on it.
  /// </summary>
  public interface IStorageDescriptor
  {
  }
}
