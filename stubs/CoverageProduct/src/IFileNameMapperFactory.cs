// Stand-in for the coverage product's document services: only what the add-in's coverage plug-in (051) calls.
using System.Collections.Generic;
using JetBrains.Profiler.Snapshot.Interface.Storage;

namespace JetBrains.dotCover.DocumentServices.Interface
{
  /// <summary>
  /// Makes the file name mapper for an opened snapshot, given the file names the snapshot holds.
  /// </summary>
  public interface IFileNameMapperFactory
  {
    IFileNameMapper CreateMapper(IStorageDescriptor snapshotStorageDescriptor, IEnumerable<string> fileNamesDefinedInSnapshot);
  }
}
