/*
 * Models one node of the settings schema tree. Each key is built from a settings key class type,
 * holds a list of entries and is linked to a parent and to children. AddEntry collects entries
 * while the key is open. FreezeEntries then sorts them once by ordinal member name into an array
 * and drops the mutable list, after which AddEntry refuses new entries. Entries and
 * GetEntryByMemberName read whichever of the two lists exists, using a binary search after
 * freezing and a linear scan before it. Setting Parent keeps the parent's Children list in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings.Storage;
using JetBrains.Extension;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Application.Settings
{
    public class SettingsKey
    {
        /// <summary>
        /// Changed only by the Parent setter of child keys, which adds or removes the child here.
        /// </summary>
        private readonly List<SettingsKey> myChildren = new List<SettingsKey>();

        /// <summary>This list is mutable, filled in by <see cref="AddEntry"/> until the entries are frozen.</summary>
        private List<SettingsEntry> myEntriesTmp = new List<SettingsEntry>();

        /// <summary>This list is made sorted and frozen when the entries are frozen.</summary>
        private SettingsEntry[] myEntriesFrozenSorted;

        [NotNull]
        public readonly PartCatalogueType  SettingsKeyClassClrType;

        /// <summary>
        /// May be null. It records the parent key class as a type, apart from the Parent link to
        /// the resolved SettingsKey object.
        /// </summary>
        internal readonly Nullable<SettingsSchemaCollector.TypeInWeakAssembly>
                           ParentSettingsKeyClassClrType;

        [NotNull]
        public readonly string Description;

        internal readonly ILogger myLogger;
        [CanBeNull]
        private SettingsKey    myParent;

        [NotNull]
        public readonly string LocalName;

        internal SchemaStorageKeyPathComponent[] CachedPathComponents;

        internal SettingsKey([NotNull] PartCatalogueType typeSettingsKeyClass,
                     [NotNull] string                    description,
                     [NotNull] string                    localName,
                     Nullable<SettingsSchemaCollector.TypeInWeakAssembly>
                                                         parentSettingsKeyClassType,
                     [NotNull] ILogger                   logger)
        {

            // All arguments are checked before any field is set, and an empty description is
            // rejected the same way as a null one.
            if (typeSettingsKeyClass == null)
                throw new ArgumentNullException("typeSettingsKeyClass");
            if (localName == null) throw new ArgumentNullException("localName");
            if (logger == null) throw new ArgumentNullException("logger");

            if (StringUtil.IsEmpty(description))
                throw new ArgumentNullException("description");

            SettingsStorageHelpers.AssertValidLocalName(localName);

            SettingsKeyClassClrType = typeSettingsKeyClass;
            Description = description;
            LocalName = localName;
            ParentSettingsKeyClassClrType = parentSettingsKeyClassType;
            myLogger = logger;
        }

        /// <summary>
        /// Each read wraps the live list in a new read-only view, so callers see later Parent
        /// changes but cannot modify the list.
        /// </summary>
        [NotNull]
        public System.Collections.ObjectModel.ReadOnlyCollection<SettingsKey> Children
            { get { return myChildren.AsReadOnly();  } }

        public virtual bool IsIndexed { get { return false; } }

        [NotNull]
        public IList<SettingsEntry> Entries
        {
            // Both fields are read into locals once, so the checks and the return see the same
            // values. FreezeEntries assigns the frozen array before it clears the temporary list,
            // so after construction one of the two is set. The last branch logs an assertion and
            // returns an empty array rather than throwing. Before freezing, the result is the
            // mutable list in insertion order; after freezing, it is the sorted array.
            get
            {
                List<SettingsEntry>  tmp    = myEntriesTmp;
                SettingsEntry[]      frozen = myEntriesFrozenSorted;
                if (frozen != null)
                    return frozen;
                else if (tmp != null)
                    return tmp;
                else
                {
                    var ise = new InvalidOperationException("Neither tmp nor throzen entries list is observed in the key.");
                    ILoggerEx.LogAssertion(myLogger, ise, null);
                    return EmptyArray<SettingsEntry>.Instance;
                }
            }
        }

        [CanBeNull]
        public SettingsKey Parent
        {
            get
            {
                return myParent;
            }
            // Reassigning moves this key from the old parent's children to the new parent's, and
            // assigning null detaches it. The reference check makes a repeated assignment a no-op,
            // so a key is never added twice to the same parent.
            internal set
            {
                if (ReferenceEquals(value, myParent))
                    return;

                if (myParent != null)
                    myParent.myChildren.Remove(this);

                myParent = value;

                if (myParent != null)
                    myParent.myChildren.Add(this);

            }
        }


        public override string ToString()
        {
            return string.Format("SettingsKey({0})",
                                 StringUtil.QuoteIfNeeded(LocalName));
        }

        /// <summary>
        /// Works once; a second call throws because the temporary list is already null. The sort
        /// must stay an ordinal member-name comparison, because GetEntryByMemberName
        /// binary-searches the frozen array with the same comparer.
        /// </summary>
        internal void FreezeEntries()
        {
            if (myEntriesTmp == null || myEntriesFrozenSorted != null)
                throw new InvalidOperationException(
                    string.Format("The entries have already been frozen."));

            myEntriesTmp.Sort( (α, β) => String.Compare(α.SettingsKeyClassMemberName,
                                                        β.SettingsKeyClassMemberName,
                                                        StringComparison.Ordinal));

            myEntriesFrozenSorted = myEntriesTmp.ToArray();

            // A null temporary list is what marks the key as frozen; AddEntry and the check above
            // test for it.
            myEntriesTmp = null;

            var ok = true;

            // Walks adjacent pairs of the sorted array. Equal member names are always adjacent
            // after the sort, so this finds every duplicate member name. Duplicate local names are
            // adjacent only when the local names follow the member-name order, so a pair with
            // descending local names clears ok. Duplicates are logged as assertions, not thrown.
            for (var i = 1; i < myEntriesFrozenSorted.Length; i++)
            {
                var cmp = String.Compare(myEntriesFrozenSorted[i - 1].SettingsKeyClassMemberName,
                                         myEntriesFrozenSorted[i].SettingsKeyClassMemberName,
                                         StringComparison.Ordinal);
                if (cmp == 0)
                {
                    var ise = new InvalidOperationException(
                                    string.Format("Two entries of the key have the same member name."));
                    ILoggerEx.LogAssertion(myLogger, ise, null);
                }

                var cmpname = String.Compare(myEntriesFrozenSorted[i - 1].LocalName,
                                             myEntriesFrozenSorted[i].LocalName,
                                             StringComparison.Ordinal);
                if (cmpname == 0)
                {
                    var ise =
                        new InvalidOperationException("Two entries of the key have the same local name.");
                    ILoggerEx.LogAssertion(myLogger, ise, null);
                }

                if (cmpname > 0)
                    ok = false;
            }

            // Local names out of order can hide duplicates from the pair check, so this pass puts
            // every local name into a hash set and logs each repeat. Example: member names A, B, C
            // with local names x, y, x give the pairs (x,y) and (y,x). Neither pair is equal, but
            // (y,x) is descending, so this pass catches the second x.
            if (!ok)
            {
                var names = new JetHashSet<string>();
                foreach (var entry in myEntriesFrozenSorted)
                    if (!names.Add(entry.LocalName))
                    {
                        var rivals = myEntriesFrozenSorted.Where(en => en.LocalName == entry.LocalName)
                                                          .ToList();
                        var ise = new InvalidOperationException("Several entries of the key have the same local name.");
                        ILoggerEx.LogAssertion(myLogger, ise, null);
                    }
            }
        }

        /// <summary>
        /// Accepts only entries whose Parent is already this key. A foreign entry, or a call after
        /// freezing, logs an assertion and returns without adding anything.
        /// </summary>
        internal void  AddEntry([NotNull] SettingsEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException("entry");

            if (!ReferenceEquals(entry.Parent, this))
            {
                var iae = new InvalidOperationException(
                    string.Format("Trying to add a foreign entry."));
                ILoggerEx.LogAssertion(myLogger, iae, null);
                return;
            }

            var entries = myEntriesTmp;
            if (entries == null)
            {
                var ise = new InvalidOperationException(
                    string.Format("The entries list has been fronzen on this key, no more entries."));
                ILoggerEx.LogAssertion(myLogger, ise, null);
                return;
            }

            entries.Add(entry);
        }


        /// <summary>
        /// A null or empty name throws. After freezing, a miss throws ArgumentOutOfRangeException
        /// naming the key. Before freezing, the linear scan fails with its own messages when no
        /// entry matches or more than one does. If neither list exists, this method throws, unlike
        /// the Entries getter, which only logs.
        /// </summary>
        [NotNull]
        internal SettingsEntry GetEntryByMemberName(
                           [NotNull] string sMemberName)
        {
            if (StringUtil.IsEmpty(sMemberName))
                throw new ArgumentNullException("sMemberName");

            var  tmpEntries = myEntriesTmp;
            var  sortedFrozenEntries = myEntriesFrozenSorted;

            if (sortedFrozenEntries != null)
            {
                var bsr = BinarySearchUtil.BinarySearch(myEntriesFrozenSorted,
                                                        sMemberName,
                                                        myFGetEntryKeyClassMemberName,
                                                        StringComparer.Ordinal);
                if (!bsr.IsHit)
                    throw new ArgumentOutOfRangeException("sMemberName", sMemberName,
                                                          string.Format("The settings key {0} does not have " +
                                                                        "any entries with member name {1}.",
                                                                        LocalName,
                                                                        StringUtil.QuoteIfNeeded(sMemberName)));
                return bsr.HitItem;
            }
            else if (tmpEntries != null)
                return tmpEntries.Where(entry => entry.SettingsKeyClassMemberName == sMemberName).Single(
                    string.Format("There is no settings entry {0} in the settings key {1}.", sMemberName, LocalName),
                    string.Format("Ambiguous settings entry {0} in the settings key {1}.", sMemberName, LocalName));
            else
            {
                var ise = new InvalidOperationException("Neither tmp nor throzen entries list is observed in the key.");
                throw ise;
            }
        }


        /// <summary>
        /// Static, so every binary search reuses one delegate. It selects the same member name that
        /// FreezeEntries sorts by.
        /// </summary>
        private static readonly Func<SettingsEntry, string> myFGetEntryKeyClassMemberName = entry => entry.SettingsKeyClassMemberName;

    }




    /// <summary>
    /// Key whose entries are indexed; it also records the CLR type of the index and the index
    /// serializer. The serializer must already be resolved, so Auto is rejected with
    /// ArgumentOutOfRangeException.
    /// </summary>
    public class SettingsIndexedKey : SettingsKey
    {

        [NotNull]
        public readonly PartCatalogueType        IndexClrType;
        public readonly SettingsStoreSerializerType
                                      IndexSerializer;

        internal SettingsIndexedKey([NotNull] PartCatalogueType         typeSettingsKeyClass,
                            [NotNull] string                    description, [NotNull] string localName,
                            Nullable<SettingsSchemaCollector.TypeInWeakAssembly>
                                                                parentSettingsKeyClassType,
                            [NotNull] PartCatalogueType               typeIndexClr,
                            SettingsStoreSerializerType          serializerIndex,
                            [NotNull] ILogger            logger)
            : base(typeSettingsKeyClass, description, localName, parentSettingsKeyClassType, logger)
        {
            if (typeIndexClr == null) throw new ArgumentNullException("typeIndexClr");

            if (serializerIndex == SettingsStoreSerializerType.Auto)
                throw new ArgumentOutOfRangeException("serializerIndex", serializerIndex,
                    "The Auto mapping key serializer type is not valid here. It must be resolved into the actual serializer type.");

            IndexClrType = typeIndexClr;
            IndexSerializer = serializerIndex;
        }

        public override bool         IsIndexed { get { return true; } }
    }
}
