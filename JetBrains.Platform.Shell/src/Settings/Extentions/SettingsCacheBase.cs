/*
 * Caches settings data per reader for one settings store and context, and may hand reads to a
 * parent cache. GetData checks the dictionary first. On a miss it locks on the reader and either
 * asks the parent or reads through the store bound to this cache's context. It stores the result
 * under a lifetime shared by the caller and the cache, and ends that lifetime when the reader's
 * key changes.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.Application.Settings.Extentions
{
    /// <summary>
    /// Base class for all settings cache types. 
    /// </summary>
    public abstract class SettingsCacheBase : ISettingsCache
    {
        /// <summary>
        /// Every cached entry is bound to this lifetime together with the caller's.
        /// </summary>
        readonly Lifetime myLifetime;
        readonly ISettingsStore mySettingsStore;
        [CanBeNull]
        readonly SettingsCacheBase myParentCache;

        // ReSharper disable ImplicitlyCapturedClosure

        protected SettingsCacheBase(Lifetime lifetime, ISettingsStore settingsStore, [CanBeNull] SettingsCacheBase parentCache, Func<Lifetime, DataContexts, IDataContext> fContext)
            : this(lifetime, settingsStore, parentCache)
        {
            FContext = fContext;
        }

        protected SettingsCacheBase(Lifetime lifetime, ISettingsStore settingsStore, SettingsCacheBase parentCache, IDataContext dataContext)
            : this(lifetime, settingsStore, parentCache)
        {
            // Wrapping the fixed context keeps FContext a factory in both constructors; its
            // lifetime and contexts arguments are ignored.
            FContext = (l, c) => dataContext;
        }

        // ReSharper restore ImplicitlyCapturedClosure

        readonly ConcurrentDictionary<object, object> myCachedData = new ConcurrentDictionary<object, object>();

        private SettingsCacheBase(Lifetime lifetime, ISettingsStore settingsStore, [CanBeNull] SettingsCacheBase parentCache)
        {
            myLifetime = lifetime;
            mySettingsStore = settingsStore;
            myParentCache = parentCache;
        }

        /// <summary>
        /// Factory passed to BindToContext on a fresh read, and compared with the parent's factory
        /// when deciding whether to reuse the parent.
        /// </summary>
        Func<Lifetime, DataContexts, IDataContext> FContext { get; set; }

        static bool ContextsHaveDifferences(Func<Lifetime, DataContexts, IDataContext> dc1, Func<Lifetime, DataContexts, IDataContext> dc2, SettingsKey key)
        {
            // Reports no difference for any key, so unless a subclass overrides the internal hook,
            // a present parent is always used.
            return false;
        }

        protected virtual bool ContextsHaveDifferencesInternal(Func<Lifetime, DataContexts, IDataContext> dc1, Func<Lifetime, DataContexts, IDataContext> dc2, SettingsKey key)
        {
            return ContextsHaveDifferences(dc1, dc2, key);
        }

        [CanBeNull]
        public T GetData<T>(Lifetime lifetime, ICachedSettingsReader<T> reader) where T : class
        {
            object graph;
            if (myCachedData.TryGetValue(reader, out graph))
                return graph as T;

            // Locking on the reader lets only one caller at a time do the first read for that
            // reader; the lookup repeated inside catches a value stored while waiting.
            lock (reader)
            {
                if (myCachedData.TryGetValue(reader, out graph))
                    return graph as T;

                // Example: with a parent and no override, parentCacheValid is true, so the
                // parent's GetData supplies the data and caches it as well.
                var parentCacheValid = myParentCache != null && !ContextsHaveDifferencesInternal(FContext, myParentCache.FContext, reader.KeyExposed);
                var data = parentCacheValid ? myParentCache.GetData(lifetime, reader) : reader.ReadData(mySettingsStore.BindToContext(FContext, true));

                var intersectionLifetime = Lifetimes.CreateIntersection2(lifetime, myLifetime);
                var actionLifetime = intersectionLifetime.Lifetime; 
                myCachedData.Add(actionLifetime, reader, data);

                // A change to the reader's key terminates the intersection, which ends the
                // lifetime that both the entry and this subscription were registered under.
                mySettingsStore.AdviseChange(actionLifetime, reader.KeyExposed, intersectionLifetime.Terminate);

                return data;
            }
        }
    }
}
