/*
 * Keeps, for every registered cache object, one piece of data per project file, built from that
 * file's XML and stamped with the file's modification time. Solution change events queue added or
 * externally changed project files for rebuilding and drop the entries of removed ones. GetData
 * reads an entry and builds it on demand when it is absent. RebuildCaches parses a file once and
 * hands the same XmlDocument to every cache that is stale for it, then passes their change
 * callbacks to the change manager as one batch. When persistence is on, each cache is loaded from
 * a binary file when it is registered and written back when its lifetime ends; all dictionary
 * access is serialized on one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Util;
using System.Xml;
using System.IO;

namespace JetBrains.ProjectModel.Caches
{
    [SolutionInstanceComponent]
    public class ProjectFileDataCacheImpl : ProjectFileDataCache
    {
        /// <summary>
        /// Bit OR'd into every cache's own version before that value is written to, or compared
        /// with, a persisted file; for a cache Version of 3 the stored value is 65539.
        /// </summary>
        private const int EngineVersion = 65536;

        private readonly Lifetime myLifetime;
        private readonly ISolution mySolution;
        private readonly ISolutionCachesConfiguration myCachesConfiguration;
        private readonly ChangeManager myChangeManager;

        /// <summary>
        /// Guards myData and every per-cache dictionary; C# lock is reentrant, so GetData can call
        /// RebuildCaches while it already holds the lock on the same thread.
        /// </summary>
        private readonly object myLockObject = new object();

        /// <summary>
        /// Cached value for one project file: the UTC modification ticks the file had when the data
        /// was built, and the data itself.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// Compared for exact equality with the file's current modification ticks, so any
            /// difference, earlier or later, makes the entry stale.
            /// </summary>
            public long FileAccessTime { get; private set; }
            public object Data { get; private set; }

            public Entry(long fileAccessTime, object data)
            {
                FileAccessTime = fileAccessTime;
                Data = data;
            }
        }

        /// <summary>
        /// One dictionary per registered cache, keyed by project file path; every read and write of
        /// it is done under myLockObject.
        /// </summary>
        private readonly Dictionary<IProjectFileDataCache, Dictionary<FileSystemPath, Entry>> myData = new Dictionary<IProjectFileDataCache, Dictionary<FileSystemPath, Entry>>();

        /// <summary>
        /// Subscribes to solution changes for the whole component lifetime; the caches themselves
        /// are added later through RegisterCache.
        /// </summary>
        public ProjectFileDataCacheImpl(Lifetime lifetime, ISolution solution, ISolutionCachesConfiguration cachesConfiguration, ChangeManager changeManager)
        {
            myLifetime = lifetime;
            mySolution = solution;
            myCachesConfiguration = cachesConfiguration;
            myChangeManager = changeManager;

            changeManager.Changed2.Advise(lifetime, args =>
            {
                var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
                // Nothing is done when the change has no project model part or when the solution
                // is closing.
                if (change == null || change.IsClosingSolution)
                    return;

                var filesToRebuild = new JetHashSet<FileSystemPath>();

                // Only item-level changes matter; the project-level callback does nothing.
                Action<ProjectModelChange> mbDeltaAction = pmc => { };
                Action<ProjectItemChange> mcDeltaAction = pic =>
                {
                    var file = pic.ProjectItem as IProjectFile;
                    if (file == null)
                        return;

                    var project = file.GetProject();
                    // Only a project's own project file is tracked; every other file, including
                    // files inside a project, is ignored.
                    if (project == null || file != project.ProjectFile)
                        return;

                    if (file.IsValid())
                    {
                        // Paths go into a set, so a file reported several times in one change is
                        // parsed only once.
                        if (pic.IsAdded || pic.IsExternallyChanged || pic.IsContentsExternallyChanged || pic.IsMovedIn)
                            filesToRebuild.Add(file.Location);
                    }

                    // A removed or moved-out project file loses its entry in every cache, keyed by
                    // its old location; this runs even when the file object is no longer valid.
                    if (pic.IsRemoved || pic.IsMovedOut)
                    {
                        FileSystemPath oldPath = pic.OldLocation;
                        lock (myLockObject)
                        {
                            foreach (var pair in myData)
                                pair.Value.Remove(oldPath);
                        }
                    }
                };

                // The visitor walks the whole change tree first; the collected files are rebuilt
                // only after it finishes.
                change.Accept(new RecursiveProjectModelChangeDeltaVisitor(mbDeltaAction, mcDeltaAction));

                RebuildCaches(filesToRebuild);
            });
        }

        /// <summary>
        /// For each path, refreshes the caches whose entry is missing or stale, and removes their
        /// entries when parsing fails. Each path is handled as one unit under the lock, and
        /// continue releases the lock for that path.
        /// </summary>
        private void RebuildCaches(IEnumerable<FileSystemPath> filesToRebuild)
        {
            foreach (var filePath in filesToRebuild)
            {
                IList<IProjectFileDataCache> rebuiltCaches = EmptyArray<IProjectFileDataCache>.Instance;

                lock (myLockObject)
                {
                    long fileTime = 0;
                    XmlDocument document = null;

                    IProjectFile projectFile = mySolution.FindProjectItemsByLocation(filePath).OfType<IProjectFile>().Where(
                        file =>
                        {
                            IProject project = file.GetProject();
                            return project != null && project.ProjectFile == file;
                        }).FirstOrDefault();

                    // If the file is gone from disk or no project claims it as its project file,
                    // rebuiltCaches stays empty and nothing is done for this path; removing such
                    // entries is left to the change handler.
                    if (filePath.ExistsFile && projectFile != null)
                    {
                        fileTime = filePath.FileModificationTimeUtc.Ticks;

                        // A cache qualifies when it can handle this project file and has either no
                        // entry or an entry with a different stamp. Example: an entry stamped 100
                        // ticks for a file now at 120 ticks is rebuilt, while one stamped 120 is
                        // skipped.
                        rebuiltCaches = myData.Keys.Where(
                            cache =>
                                {
                                    if (!cache.CanHandle(projectFile))
                                        return false;

                                    Entry entry;
                                    return GetCacheDictionary(cache).TryGetValue(filePath, out entry)
                                           ? entry.FileAccessTime != fileTime
                                           : true;
                                }).ToList();

                        // When every cache is current, the file is not read at all.
                        if (rebuiltCaches.IsEmpty())
                            continue;

                        // Read and parse exceptions are caught by CatchSilent, and in that case
                        // document stays null.
                        Logger.CatchSilent(() =>
                                               {
                                                   using (var reader = new StreamReader(filePath.OpenFileForReading()))
                                                   {
                                                       document = new XmlDocument();
                                                       // With no resolver, external DTDs or entities
                                                       // referenced by the project file are not fetched
                                                       // while it loads.
                                                       document.XmlResolver = null;
                                                       document.Load(reader);
                                                   }
                                               });
                    }

                    // A failed parse drops the entries of the caches that needed rebuilding rather
                    // than keeping old data under a new stamp; caches that were already current
                    // keep theirs.
                    if (document == null)
                    {
                        foreach (IProjectFileDataCache cache in rebuiltCaches)
                        {
                            var dictionary = GetCacheDictionary(cache);
                            dictionary.Remove(filePath);
                        }

                        continue;
                    }

                    // Callbacks are gathered here and not invoked inside the loop; they are handed
                    // to ExecuteAfterChange together as one batch.
                    List<Action> actionsToExecuteAfterChange = new List<Action>();

                    foreach (IProjectFileDataCache cache in rebuiltCaches)
                    {
                        var dictionary = GetCacheDictionary(cache);

                        object oldData = null;
                        Entry oldEntry;
                        if (dictionary.TryGetValue(filePath, out oldEntry))
                            oldData = oldEntry.Data;

                        // Every qualifying cache receives the same parsed document.
                        object newData = cache.BuildData(document);

                        // Remove followed by Add replaces any old entry; the new entry carries the
                        // modification ticks read above.
                        dictionary.Remove(filePath);
                        dictionary.Add(filePath, new Entry(fileTime, newData));

                        // OnDataChanged is called only when the new data differs from the old by
                        // Equals; on a first build oldData is null, so a non-null result counts as
                        // a change.
                        if (!newData.Equals(oldData))
                        {
                            var callback = cache.OnDataChanged(projectFile, oldData, newData);
                            if (callback != null)
                                actionsToExecuteAfterChange.Add(callback);
                        }
                    }

                    if (actionsToExecuteAfterChange.Any())
                        myChangeManager.ExecuteAfterChange(() =>
                                                               {
                                                                   foreach (var action in actionsToExecuteAfterChange)
                                                                       action();
                                                               });
                }
            }
        }

        /// <summary>
        /// Keeps the cache registered for the intersection of this component's lifetime and the
        /// given one. When that lifetime opens, the cache gets an empty dictionary that is filled
        /// from disk; when it closes, the contents are saved and the dictionary is dropped.
        /// </summary>
        public override void RegisterCache(Lifetime cachelifetime, IProjectFileDataCache cache)
        {
            var lifetimeDef = Lifetimes.CreateIntersection2(new[] {myLifetime, cachelifetime});
            lifetimeDef.Lifetime.AddBracket(() =>
                {
                    lock (myLockObject)
                    {
                        // Dictionary.Add throws if the same cache instance is already registered.
                        myData.Add(cache, new Dictionary<FileSystemPath, Entry>());
                        LoadCache(cache);
                    }
                }, () =>
                       {
                           lock (myLockObject)
                           {
                               // Saving comes before removal because SaveCache reads the
                               // dictionary through GetCacheDictionary.
                               SaveCache(cache);
                               myData.Remove(cache);
                           }
                       });
        }

        /// <summary>
        /// Returns the cache's data for the project's project file and builds it on a miss.
        /// defaultValue is returned when the project has no project file, when the build leaves no
        /// entry, or when the stored data is null; a stored value of another type makes the cast
        /// throw.
        /// </summary>
        public override T GetData<T>(IProjectFileDataCache cache, IProject project, T defaultValue)
        {
            var projectFile = project.ProjectFile;
            if (projectFile == null)
                return defaultValue;

            FileSystemPath path = projectFile.Location;

            lock (myLockObject)
            {
                object result = null;

                var dictionary = GetCacheDictionary(cache);
                Entry entry;
                if (dictionary.TryGetValue(path, out entry))
                {
                    result = entry.Data;
                } else
                {
                    // On a miss the file is rebuilt for every registered cache that needs it, not
                    // only this one.
                    RebuildCaches(new []{path});
                    if (dictionary.TryGetValue(path, out entry))
                        result = entry.Data;
                }

                return result != null ?  (T)result : defaultValue;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a cache that is not registered, so callers must pass
        /// only caches within their registration lifetime.
        /// </summary>
        [NotNull]
        private Dictionary<FileSystemPath, Entry> GetCacheDictionary(IProjectFileDataCache cache)
        {
            return myData[cache];
        }

        private void Load([NotNull] IEnumerable<IProjectFileDataCache> caches)
        {
            foreach (var cache in caches)
                LoadCache(cache);
        }

        /// <summary>
        /// Fills a newly registered cache's dictionary from its file. The format is an Int32
        /// version, then an Int32 entry count, then for each entry the path string, the Int64 stamp
        /// and the cache's own serialized data. Exceptions are ignored, so any entries read before
        /// the failure stay loaded.
        /// </summary>
        private void LoadCache(IProjectFileDataCache cache)
        {
            if (!myCachesConfiguration.PersistCaches)
                return;

            FileSystemPath folderPath = GetFolderPath();
            if (!folderPath.ExistsDirectory)
                return;

            var filePath = GetCacheFilePath(cache);
            if (!filePath.ExistsFile)
                return;

            Logger.CatchIgnore(
                () =>
                {
                    using (var reader = new BinaryReader(filePath.OpenFileForReading()))
                    {
                        // A version mismatch leaves the dictionary empty, so every file is rebuilt
                        // on demand.
                        if (GetCacheVersion(cache) != reader.ReadInt32())
                            return;

                        var dictionary = GetCacheDictionary(cache);
                        var count = reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            string path = reader.ReadString();
                            long accessTime = reader.ReadInt64();
                            // The data is read even for entries that are then skipped, so the
                            // reader stays positioned at the start of the next entry.
                            object data = cache.Read(reader);

                            var filePathObj = FileSystemPath.TryParse(path);

                            // Entries whose path fails to parse, or whose path was already loaded,
                            // are dropped.
                            if (!filePathObj.IsNullOrEmpty() && !dictionary.ContainsKey(filePathObj))
                            {
                                var entry = new Entry(accessTime, data);
                                dictionary.Add(filePathObj, entry);
                            }
                        }
                    }
                });
        }

        private static int GetCacheVersion(IProjectFileDataCache cache)
        {
            return cache.Version | EngineVersion;
        }

        /// <summary>
        /// Writes the cache's dictionary in the format LoadCache reads and creates the folder if
        /// needed; exceptions are ignored. Entries keep their stored stamps, so RebuildCaches can
        /// later tell whether a file changed since then.
        /// </summary>
        private void SaveCache(IProjectFileDataCache cache)
        {
            if (!myCachesConfiguration.PersistCaches)
                return;

            Logger.CatchIgnore(() =>
                {
                    var folderPath = GetFolderPath();
                    if (!folderPath.ExistsDirectory)
                        folderPath.CreateDirectory();

                    var indexPath = GetCacheFilePath(cache);
                    using (var writer = new BinaryWriter(indexPath.OpenFileForWritingExclusive()))
                    {
                        writer.Write(GetCacheVersion(cache));
                        var data = GetCacheDictionary(cache);
                        writer.Write(data.Count);
                        foreach (var entry in data)
                        {
                            writer.Write(entry.Key.FullPath);
                            var value = entry.Value;
                            writer.Write(value.FileAccessTime);
                            cache.Write(writer, value.Data);
                        }
                    }
                });
        }

        /// <summary>
        /// Empty when persistence is off or the solution has no cache folder; otherwise the
        /// ProjectFileDataCache subfolder of the solution cache folder.
        /// </summary>
        [NotNull]
        private FileSystemPath GetFolderPath()
        {
            if (!myCachesConfiguration.PersistCaches)
                return FileSystemPath.Empty;

            FileSystemPath solutionCacheFolder = myCachesConfiguration.GetSolutionCacheFolder(mySolution);
            return solutionCacheFolder.IsNullOrEmpty()
                       ? FileSystemPath.Empty
                       : solutionCacheFolder.Combine("ProjectFileDataCache");
        }

        private FileSystemPath GetIndexFilePath()
        {
            return GetFolderPath().Combine("index.dat");
        }

        /// <summary>
        /// The file name comes from the cache's type name, so a cache of class Foo uses
        /// Foo.cache.dat and two registered instances of one class share a file.
        /// </summary>
        private FileSystemPath GetCacheFilePath(IProjectFileDataCache cache)
        {
            return GetFolderPath().Combine(string.Format("{0}.cache.dat", cache.GetType().Name));
        }
    }
}
