/*
 * Memoizes assembly reference resolution. A result is stored and looked up under a key made of the
 * reference target and the source module's PlatformID, so modules with the same PlatformID share
 * entries. Callers can check TryGet, resolve on a miss and store the result with SetResolveInfo,
 * while ResetCache empties everything at once.
 */
namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
    using System.Collections.Generic;
    using JetBrains.Annotations;
    using JetBrains.ProjectModel.Model2.References;

    public class AssemblyReferenceResolveCache
    {
        #region fields

        /// <summary>
        /// Keys compare by value through the nested entry class, so a key object built fresh on
        /// each call still finds an entry stored earlier.
        /// </summary>
        private readonly IDictionary<AssemblyReferenceResolveCacheCacheEntry, AssemblyReferenceResolveResult> myResolveCache =
            new Dictionary<AssemblyReferenceResolveCacheCacheEntry, AssemblyReferenceResolveResult>();

        #endregion fields

        #region public

        public void ResetCache()
        {
            this.myResolveCache.Clear();
        }

        /// <summary>
        /// Returns null on a miss; a stored null result also comes back as null, so the two cases
        /// look the same to the caller.
        /// </summary>
        [CanBeNull]
        public AssemblyReferenceResolveResult TryGet(AssemblyReferenceTarget referenceTarget, IModule referenceSource)
        {
            AssemblyReferenceResolveResult result;
            return this.myResolveCache.TryGetValue(
                new AssemblyReferenceResolveCacheCacheEntry(referenceTarget, referenceSource.PlatformID), out result)
                       ? result
                       : null;
        }

        public void SetResolveInfo(AssemblyReferenceTarget referenceTarget, IModule referenceSource,
                                   AssemblyReferenceResolveResult result)
        {
            // Indexer assignment overwrites any earlier result for the same target and PlatformID
            // instead of throwing.
            this.myResolveCache[new AssemblyReferenceResolveCacheCacheEntry(referenceTarget, referenceSource.PlatformID)] = result;
        }

        #endregion public

        /// <summary>
        /// Dictionary key that keeps only the module's PlatformID, not the module itself.
        /// </summary>
        private class AssemblyReferenceResolveCacheCacheEntry
        {
            #region fields

            private readonly PlatformID myPlatformID;
            private readonly AssemblyReferenceTarget myReferenceTarget;

            #endregion fields

            #region constructors and destructors

            public AssemblyReferenceResolveCacheCacheEntry(AssemblyReferenceTarget referenceTarget, PlatformID platformID)
            {
                this.myReferenceTarget = referenceTarget;
                this.myPlatformID = platformID;
            }

            #endregion constructors and destructors

            #region public

            public bool Equals(AssemblyReferenceResolveCacheCacheEntry other)
            {
                if (ReferenceEquals(null, other))
                {
                    return false;
                }
                if (ReferenceEquals(this, other))
                {
                    return true;
                }
                // Target equality compares assembly name and hint location, so the same name with
                // a different hint is a different key.
                return Equals(other.myReferenceTarget, this.myReferenceTarget) && Equals(other.myPlatformID, this.myPlatformID);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                {
                    return false;
                }
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                // Requires an exact type match, so an instance of a derived type never compares
                // equal.
                if (obj.GetType() != typeof(AssemblyReferenceResolveCacheCacheEntry))
                {
                    return false;
                }
                return this.Equals((AssemblyReferenceResolveCacheCacheEntry)obj);
            }

            public override int GetHashCode()
            {
                // Unchecked lets the multiplication wrap on overflow instead of throwing; a target
                // hash h and a platform hash p combine to (h * 397) ^ p.
                unchecked
                {
                    return ((this.myReferenceTarget != null ? this.myReferenceTarget.GetHashCode() : 0) * 397) ^
                        (this.myPlatformID != null ? this.myPlatformID.GetHashCode() : 0);
                }
            }

            #endregion public
        }
    }
}
