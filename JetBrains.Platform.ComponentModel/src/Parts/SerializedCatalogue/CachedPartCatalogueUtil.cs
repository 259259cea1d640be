/*
 * Builds a parts catalogue from a set of assembly files, reusing a binary cache in the temp folder
 * while it is still current. The cache file name is a short hash of the runtime version and the
 * sorted paths. Its content is a hash of the files' modification times followed by the serialized
 * catalogue. A cache that is missing, stale or throws on reading falls back to scanning the
 * assemblies with MetadataPartsCatalogue, and the cache is then rewritten; errors while reading or
 * writing are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Util;

namespace JetBrains.Application.Parts.SerializedCatalogue
{
    /// <summary>
    /// A parts catalogue util instance is associated with a specific set of assembly file locations.
    /// </summary>
    public class CachedPartCatalogueUtil
    {
        private const string CacheName = "PartsCache";

        public static IPartsCatalogue CreateMetadataPartsCatalogueCached(IList<FileSystemPath> locations)
        {
            try
            {
                // Null here means no cache file exists or its timestamp hash no longer matches the
                // assemblies.
                var cached = CreateFromCache(locations);

                if (cached != null)
                {
                    return cached;
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogExceptionSilently(ex);
            }

            var partsCatalogue = new MetadataPartsCatalogue(locations, new FlyweightPartFactory(), null);

            try
            {
                // Runs whenever the cache was missing, stale or unreadable, so the next call with
                // the same locations can load it.
                WriteCache(locations, partsCatalogue);
            }
            catch (System.Exception ex)
            {
                Logger.LogExceptionSilently(ex);
            }

            return partsCatalogue;
        }

        private static IPartsCatalogue CreateFromCache(IList<FileSystemPath> locations)
        {
            var cacheLocation = GetCacheLocation(locations);
            if (!cacheLocation.ExistsFile)
            {
                return null;
            }

            return cacheLocation.ReadStream(
                stream =>
                {
                    // The first record is the length-prefixed timestamp string written by
                    // WriteCache; the catalogue data follows directly after it in the same stream.
                    var storedTimestampHash = new BinaryReader(stream).ReadString();
                    if (storedTimestampHash != GetAssemblyTimestampHash(locations))
                    {
                        return null;
                    }

                    return PartsCatalogueSerializer.ReadCatalogue(stream);
                });
        }

        private static void WriteCache(IList<FileSystemPath> locations, IPartsCatalogue partsCatalogue)
        {
            var cacheLocation = GetCacheLocation(locations);
            cacheLocation.WriteStreamExclusive(
                stream =>
                {
                    Logger.Catch(
                        () =>
                        {
                            new BinaryWriter(stream).Write(GetAssemblyTimestampHash(locations));
                            PartsCatalogueSerializer.SerializeCatalogue(partsCatalogue, stream);
                        });
                });
        }

        private static FileSystemPath GetCacheLocation(IEnumerable<FileSystemPath> locations)
        {
            // Creating the directory here means even a cache read leaves the folder behind.
            var cacheParent = FileSystemDefinition.GetTempPath().Combine(CompanyInfo.Name).Combine(CacheName);
            cacheParent.CreateDirectory();
            return cacheParent.Combine(GetAssemblyLocationsHash(locations));
        }

        private static string GetAssemblyLocationsHash(IEnumerable<FileSystemPath> assemblylocations)
        {
            var sb = new StringBuilder();
            sb.AppendLine(System.Environment.Version.ToString());
            foreach (var location in OrderLocations(assemblylocations))
            {
                sb.AppendLine(location.UpperCanonicalPath);
            }

            return EncryptionUtil.SHA1(sb.ToString()).Substring(0, 10); // No need for a unique locator, we'll check the assembly timestamps
        }

        private static string GetAssemblyTimestampHash(IEnumerable<FileSystemPath> assemblylocations)
        {
            // Appends each file's modification time as decimal file-time ticks, in sorted path
            // order and without separators, so touching any one assembly changes the hash.
            var timestampString = OrderLocations(assemblylocations).AggregateString(
                (sb, fsp) =>
                sb.Append(fsp.FileModificationTimeUtc.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture)));
            return EncryptionUtil.SHA1(timestampString);
        }

        private static IEnumerable<FileSystemPath> OrderLocations(
            IEnumerable<FileSystemPath> locations)
        {
            // Sorting by uppercase canonical path makes both hashes independent of the order in
            // which the caller lists the locations.
            return locations.OrderBy(x => x.UpperCanonicalPath, StringComparer.InvariantCultureIgnoreCase).ToList();
        }
    }
}
