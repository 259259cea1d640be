/*
 * Maps a local source file path to the snapshot file path that shares the longest trailing run of
 * path components with it. Only snapshot files with the same name, ignoring case, are candidates.
 * Each candidate is scored by that shared suffix length, and the best score wins; if several tie,
 * the first is used. The factory caches one mapper per snapshot storage descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotCover.DocumentServices.Interface;
using JetBrains.Util;

namespace JetBrains.SyneLio.DotCoverPlugin
{
    public class LocalToSnapshotFileNameMapper : IFileNameMapper
    {
        private readonly IEnumerable<FileSystemPath> myFileNamesFromSnapshot;

        public LocalToSnapshotFileNameMapper(IEnumerable<string> fileNamesDefinedInSnapshot)
        {
            // ToArray copies the names into an array once, so each MapFileName call reuses the
            // converted paths instead of parsing every snapshot name again.
            myFileNamesFromSnapshot = fileNamesDefinedInSnapshot.Select(fileName => new FileSystemPath(fileName)).ToArray();
        }

        public int Priority
        {
            get { return 1; }
        }

        public string MapFileName(string fileName)
        {
            var localPath = new FileSystemPath(fileName);
            var fileToCommonPrefixLength = new OneToListMap<int, 
                FileSystemPath>();
            foreach (var path in myFileNamesFromSnapshot.Where(path => path.Name.Equals(localPath.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Components are dropped from the front until the rest is a suffix of the
                // candidate, so the first match found is the longest shared tail.
                for(var subpath = new FileSystemPath(fileName);
                    !subpath.IsEmpty;
                    subpath = subpath.RemoveFirstComponent())
                {
                    if(subpath.IsSuffixOf(path))
                    {
                        // For example, local C:/work/src/A/Foo.cs scores 3 against
                        // D:/build/src/A/Foo.cs (src/A/Foo.cs) but only 1 against D:/other/Foo.cs
                        // (Foo.cs).
                        fileToCommonPrefixLength.Add(subpath.GetPathComponents().Count(), path);
                        break;
                    }
                }
            }

            // Empty when no snapshot file has the same name; the caller then gets null.
            if(fileToCommonPrefixLength.IsEmpty())
            {
                LogMessage("Suitable file is not found for file name {0}", fileName.QuoteIfNeeded());
                return null;
            }

            // Candidates with the highest score win; ties are kept in insertion order, which
            // follows the snapshot file order.
            var resultVariants = fileToCommonPrefixLength[fileToCommonPrefixLength.Keys.Max()];
            if(!resultVariants.CountIs(1))
            {
                LogMessage("Several suitable files found for file name {0}. First one would be used.", fileName.QuoteIfNeeded());
            }
            var result = resultVariants.First();
            LogMessage("Suitable file {0} found for file name {1}.", result.QuoteIfNeeded(), fileName.QuoteIfNeeded());
            return result.FullPath;
        }

        private static void LogMessage(string messageFormat, params object[] args)
        {
            JetBrains.Util.Logger.LogMessage(LoggingLevel.NORMAL, messageFormat, args);
        }
    }

    [JetBrains.dotCover.DocumentServices.Interface.FileNameMapperFactory]
    public class LocalToSnapshotFileNameMapperFactory : IFileNameMapperFactory
    {
        /// <summary>
        /// A later call with the same descriptor returns the cached mapper and ignores the new file
        /// name list.
        /// </summary>
        private readonly Dictionary<JetBrains.Profiler.Snapshot.Interface.Storage.IStorageDescriptor, IFileNameMapper> myMappers = new Dictionary<JetBrains.Profiler.Snapshot.Interface.Storage.IStorageDescriptor,IFileNameMapper>();
        public IFileNameMapper CreateMapper(JetBrains.Profiler.Snapshot.Interface.Storage.IStorageDescriptor snapshotStorageDescriptor, IEnumerable<string> fileNamesDefinedInSnapshot)
        {
            if(!myMappers.ContainsKey(snapshotStorageDescriptor))
            {
                myMappers[snapshotStorageDescriptor] = new LocalToSnapshotFileNameMapper(fileNamesDefinedInSnapshot);
            }
            return myMappers[snapshotStorageDescriptor];
        }
    }
}
