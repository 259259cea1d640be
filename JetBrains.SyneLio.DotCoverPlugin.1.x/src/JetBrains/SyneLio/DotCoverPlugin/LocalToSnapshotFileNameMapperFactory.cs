/*
 * Creates file name mappers for snapshots and caches one per storage descriptor. Later calls for
 * the same descriptor reuse the first mapper and ignore the file names passed with them.
 */
using System.Collections.Generic;
using JetBrains.dotCover.CoverageModel;
using JetBrains.Profiler.Snapshot.Interface.Storage;
using JetBrains.Util;

namespace JetBrains.SyneLio.DotCoverPlugin
{
	[FileNameMapperFactory]
	public class LocalToSnapshotFileNameMapperFactory : IFileNameMapperFactory
	{
		private readonly Dictionary<IStorageDescriptor, IFileNameMapper> myMappers =
			new Dictionary<IStorageDescriptor, IFileNameMapper>();

		public IFileNameMapper CreateMapper(IStorageDescriptor snapshotStorageDescriptor, IEnumerable<string> fileNamesDefinedInSnapshot)
		{
			if (!myMappers.ContainsKey(snapshotStorageDescriptor))
			{
				myMappers[snapshotStorageDescriptor] = new LocalToSnapshotFileNameMapper(fileNamesDefinedInSnapshot);
			}

			return myMappers[snapshotStorageDescriptor];
		}
	}
}
