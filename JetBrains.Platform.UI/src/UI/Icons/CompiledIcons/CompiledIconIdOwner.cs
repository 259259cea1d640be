/*
 * Keeps a registry of compiled icon packs and serves CompiledIconId lookups from it. As each parts
 * catalogue appears, the constructor reads every CompiledIconsPackAttribute on its assemblies,
 * builds IconPack objects and publishes a new copy of the identity-to-pack dictionary. When that
 * catalogue's lifetime ends, a rebuilt copy without those packs is published. Writes happen inside
 * callbacks that assert dispatcher access. TryGetImage may run on any thread: it reads the current
 * dictionary reference and delegates to the pack by icon index.
 */
namespace JetBrains.UI.Icons.CompiledIcons
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Windows.Media;
    using JetBrains.Annotations;
    using JetBrains.Application.Parts;
    using JetBrains.DataFlow;
    using JetBrains.Extension;
    using JetBrains.Reflection;
    using JetBrains.UI.Application;
    using JetBrains.UI.Avalon;
    using JetBrains.Util;
    using JetBrains.Util.Concurrency;
    using JetBrains.Util.dataStructures;
    using JetBrains.Util.Special;
    using JetBrains.Threading;
    using StreamEx = JetBrains.Extension.StreamEx;

    public partial class CompiledIconIdOwner : IIconIdOwner
    {
        /// <summary>
        /// Subscribes for the whole lifetime. Each catalogue callback runs under a reentrancy
        /// guard, adds that catalogue's packs and registers their removal on the catalogue's own
        /// lifetime.
        /// </summary>
        public CompiledIconIdOwner([NotNull] Lifetime lifetime, [NotNull] IPartsCatalogueSet catalogset, [NotNull] IThreading threading, [NotNull] ILogger logger)
        {
            if (lifetime == null)
                throw new System.ArgumentNullException("lifetime");
            if (catalogset == null)
                throw new System.ArgumentNullException("catalogset");
            if (threading == null)
                throw new System.ArgumentNullException("threading");
            if (logger == null)
                throw new System.ArgumentNullException("logger");

            var guard = new LocalReentrancyGuard();

            catalogset.CataloguesPreview.View(
                lifetime,
                (lifeCatalog, catalog) => guard.Execute(
                    delegate
                        {
                            threading.Dispatcher.AssertAccess();

                            var newpackslist = new LocalList<IconPack>();
                            foreach (var assembly in catalog.GetAssemblies())
                                foreach (PartCatalogueAttribute attribute in assembly.GetAttributes<CompiledIconsPackAttribute>())
                                    try
                                    {
                                        // Attribute fields are read by name; a failure building
                                        // one pack is logged and skipped, so the rest of the
                                        // catalogue still registers.
                                        var iconnameid = attribute.GetProperty<string>(CompiledIconsPackAttribute.ReflectionHelpers.IconPackResourceIdentificationFieldName);
                                        var names = attribute.GetProperty<object[]>(CompiledIconsPackAttribute.ReflectionHelpers.IconNamesFieldName);
                                        // Create interns the identity, so equal resource strings
                                        // share one key object in the dictionary.
                                        var pack = new IconPack(CompiledIconPackIdentity.Create(iconnameid), names, logger);
                                        newpackslist.Add(pack);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.LogAlgorithmError(ex);
                                    }

                            var newpacks = newpackslist.ToArray();
                            // Nothing is published when the catalogue declares no packs.
                            if (newpacks.Length > 0)
                            {
                                // Copy-on-write: readers keep using the old dictionary until the
                                // reference is swapped. Add throws on an identity already present;
                                // that error is logged and the earlier pack stays in place.
                                var newmap = new Dictionary<CompiledIconPackIdentity, IconPack>(this.myMapIconPacks);
                                for (var i = 0; i < newpacks.Length; i++)
                                    try
                                    {
                                        var pack = newpacks[i];
                                        newmap.Add(pack.PackIdentity, pack);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.LogAlgorithmError(ex);
                                    }

                                // The barrier keeps the writes that fill the dictionary ahead of
                                // the reference store, so a reader on another thread that sees the
                                // new map also sees its contents.
                                Thread.MemoryBarrier(); // Barrier #1
                                myMapIconPacks = newmap;
                                // On catalogue teardown, the new packs are sorted ordinally so
                                // that the binary search with StringComparer.Ordinal can find them
                                // by identity string. Every current pack that is not a hit is
                                // copied into a fresh dictionary, which then replaces the map.
                                // Starting from the map as it stands at teardown keeps packs that
                                // later catalogues added.
                                lifeCatalog.AddAction(
                                    () =>
                                    {
                                        threading.Dispatcher.AssertAccess();

                                        ArrayUtil.Sort(newpacks, myFSortPacksByResName);
                                        var newmap2 = new Dictionary<CompiledIconPackIdentity, IconPack>();
                                        foreach (var currentpack in myMapIconPacks.Values)
                                            try
                                            {
                                                var indexCurrent = BinarySearchUtil.BinarySearch(
                                                    newpacks,
                                                    currentpack.PackIdentity.Value,
                                                    IconPack.myFGetResName,
                                                    StringComparer.Ordinal,
                                                    0,
                                                    -1);
                                                if (!indexCurrent.IsHit)
                                                    newmap2.Add(currentpack.PackIdentity, currentpack); // Was not just added one.
                                            }
                                            catch (Exception ex)
                                            {
                                                logger.LogAlgorithmError(ex);
                                            }

                                        Thread.MemoryBarrier(); // Barrier #1
                                        myMapIconPacks = newmap2;
                                    });
                            }
                        }));
        }

        /// <summary>
        /// Calls to this method are omitted where JET_MODE_ASSERT is not defined. Each name is
        /// recorded against its pack in the case-sensitive map, and a duplicate is logged. A
        /// first-seen name is also checked in lowercase to catch names that differ only by case.
        /// For example, Save in pack A then save in pack B: save misses the exact map, but its
        /// lowercase form finds (Save, A), and the clash is logged.
        /// </summary>
        [Conditional("JET_MODE_ASSERT")]
        private void AssertUniqueNames(string sIconPackResName, object[] names, [NotNull] ILogger logger)
        {
            // Each element is cast to string; a non-string element throws InvalidCastException.
            foreach (string key in names)
            {
                var iconPackResNamePrev = myHashAllNamesCaseSensitive.GetValue().TryGetValue(key);
                if (iconPackResNamePrev != null)
                    logger.LogAssertion(new System.InvalidOperationException(
                        string.Format("Duplicate themed Icon {0} in Icon Pack {1} and Icon Pack {2}.",
                            StringUtil.QuoteIfNeeded(key),
                            StringUtil.QuoteIfNeeded(sIconPackResName),
                            StringUtil.QuoteIfNeeded(iconPackResNamePrev))));
                else
                {
                    // This case sensitive dictionary can be used in a consumer trying to map a "CompiledIconId"
                    // and providing the icon pack.
                    myHashAllNamesCaseSensitive.GetValue()[key] = sIconPackResName;

                    // Used to maintain uniqueness by case.
                    var lowerCaseKey = key.ToLowerInvariant();
                    var value = myHashAllNamesCaseInsensitive.GetValue().TryGetValue(lowerCaseKey);
                    if (value != null)
                        logger.LogAssertion(new System.InvalidOperationException(
                            string.Format(
                                "Themed Icon {0} in Icon Pack {1} differs only by case from Themed Icon {2} in Icon Pack {3}.",
                                StringUtil.QuoteIfNeeded(key),
                                StringUtil.QuoteIfNeeded(sIconPackResName),
                                StringUtil.QuoteIfNeeded(value.A),
                                StringUtil.QuoteIfNeeded(value.B))));
                    else
                        myHashAllNamesCaseInsensitive.GetValue()[lowerCaseKey] = JetTuple.Of(key, sIconPackResName);
                }
            }
        }

        /// <summary>
        /// Expects a CompiledIconId; any other IconId fails the cast with InvalidCastException. The
        /// map reference is read once. An unregistered pack is reported unless onerror is
        /// OnError.Ignore, and null is returned in both cases.
        /// </summary>
        ImageSource IIconIdOwner.TryGetImage(
            [NotNull] IconId iconidRaw, [NotNull] IconTheme theme, IThemedIconManagerPerThemeCache themedIconManagerPerThemeCache, [NotNull] OnError onerror)
        {
            if (iconidRaw == null)
                throw new System.ArgumentNullException("iconidRaw");
            if (theme == null)
                throw new System.ArgumentNullException("theme");
            if (onerror == null)
                throw new System.ArgumentNullException("onerror");

            var iconid = (CompiledIconId)iconidRaw;

            // THREAD: can be called from any thread, read from shared data, published with barriers.
            IconPack pack;
            if (!this.myMapIconPacks.TryGetValue(iconid.IconPack, out pack))
            {
                if (onerror != OnError.Ignore)
                {
                    var ex = new System.InvalidOperationException(
                        "Could not get the {1} icon image. The icon pack {0} was not registered."
                            .FormatEx(iconid.IconPack.QuoteIfNeeded(), iconid.IconName.QuoteIfNeeded()));
                    onerror.Handle(ex);
                }

                return null;
            }

            // The pack picks the theme variant and reports its own errors through the same
            // onerror.
            return pack.TryGetImage(iconid.IconIndex, theme, onerror);
        }

        [NotNull]
        // Do not lock on this instance! Just read the reference once when needed and then reuse it. Replacement in
        // another thread is atomic. This is because the reference is written to only on the main thread with barriers.
        private Dictionary<CompiledIconPackIdentity, IconPack> myMapIconPacks = new Dictionary<CompiledIconPackIdentity, IconPack>();

        /// <summary>
        /// Maps a lowercased name to its original name and its pack's resource name, for reporting
        /// clashes that differ only by case.
        /// </summary>
        private FrugalLocalLazy<Dictionary<string, JetTuple<string, string>>> myHashAllNamesCaseInsensitive;

        /// <summary>
        /// Maps an exact name to the resource name of the pack that declared it first.
        /// </summary>
        private FrugalLocalLazy<Dictionary<string, string>> myHashAllNamesCaseSensitive;

        [NotNull]
        System.Type IIconIdOwner.IconIdType
        {
            get { return typeof(CompiledIconId); }
        }

        /// <summary>
        /// Must order the same way as the StringComparer.Ordinal search used at catalogue teardown,
        /// or that binary search can miss packs.
        /// </summary>
        private static readonly Comparison<IconPack> myFSortPacksByResName = delegate(IconPack α, IconPack β)
            {
                return string.CompareOrdinal(α.PackIdentity.Value, β.PackIdentity.Value);
            };

        /// <summary>
        /// The theme hint held by each variant, whose Value is compared with the theme's aspect
        /// values.
        /// </summary>
        internal class ThemeHintString : Boxed<string>
        {
            public ThemeHintString(string value)
                : base(value)
            {
            }
        }
    }
}
