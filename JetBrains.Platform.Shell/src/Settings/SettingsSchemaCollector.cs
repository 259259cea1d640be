/*
 * Builds and caches the settings schema: a map from settings key classes to SettingsKey objects,
 * with their parents, entries and storage paths. The constructor watches part catalogues as they
 * arrive and records each type carrying a SettingsKeyAttributeBase into a locked dictionary. It
 * invalidates the cached schema both when a catalogue arrives and when it goes away. Public
 * lookups (GetRootKeys, GetKey) go through EnsureValidCache. Under the same lock, that method
 * copies the previous map, drops keys whose types left the catalogues together with their
 * descendants, and then creates, fills, parents and path-precaches keys for newcomer types.
 * Entries are read from assembly metadata through a MetadataLoader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.Settings
{
  /// <summary>
  /// Reads the settings keys and entries from metadata and builds the schema graph out of that.
  /// </summary>
  /// <remarks>The implementation uses the underlying plugin hierarchy to see the layering and understand the full extents of the settings schema.</remarks>
  [ShellComponent]
  public class SettingsSchemaCollector
  {
    /// <summary>
    /// Cache is strong object for "System.Reflection.Assembly -> string".
    /// </summary>
    [ThreadStatic]
    private static Dictionary<Assembly, string> myCacheAssemblyNames;

    /// <summary>
    /// Client logger.
    /// </summary>
    private readonly ILogger myLogger;

    /// <summary>
    /// Protects <see cref="mySettingsKeyTypesFromCatalogs"/>.
    /// </summary>
    private readonly LockObject myLockSettingsKeyTypesFromCatalogs = new LockObject();

    /// <summary>
    /// View of all settings key types from the catalogs.
    /// </summary>
    private readonly Dictionary<TypeInWeakAssembly, PartCatalogueType> mySettingsKeyTypesFromCatalogs = new Dictionary<TypeInWeakAssembly, PartCatalogueType>();

    /// <summary>
    /// Cache of built schema - the flag is false if not yet built or invalidated by some subsequent changes in assemblies.
    /// </summary>
    private JetTuple<bool, Dictionary<TypeInWeakAssembly, SettingsKey>> myMapTypeToSettingsKey = JetTuple.Of(false, new Dictionary<TypeInWeakAssembly, SettingsKey>());

    /// <summary>
    /// Timeout applicable for the lock, in case it somehow deadlocks with nobody exiting it.
    /// Must be less that <see cref="TimeSpan.MaxValue"/>.
    /// </summary>
    private readonly TimeSpan OptionLockTimeout = TimeSpan.FromSeconds(16);


    /// <summary>
    /// Only the list of key types is gathered here. The schema itself is built lazily by the first
    /// lookup after an invalidation.
    /// </summary>
    public SettingsSchemaCollector([NotNull] Lifetime lifetime, [NotNull] ProductPartsCatalogSet catalogset, [NotNull] IThreading threading,
                                    [NotNull] ISettingsLogger settingsLogger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (catalogset == null) throw new ArgumentNullException("catalogset");
      if (threading == null) throw new ArgumentNullException("threading");
      if (settingsLogger == null) throw new ArgumentNullException("settingsLogger");

      this.myLogger = settingsLogger.Logger;

      // The callback runs once per catalogue, with a lifetime that ends when that catalogue goes
      // away. LogAssertGuarded checks that it runs under the threading guard.
      catalogset.PartsCatalogueSet.CataloguesPreview.View(lifetime, (lifeCatalog, catalog) =>
      {
        // catalog is not yet registered in the catalogs collection - we need take a look at it under the lock,
        // otherwise we may deadlock at unfortunate timing with resetting a cache (invalidating it in this case).

        threading.LogAssertGuarded();

        // A separate lifetime, rooted at the eternal one, is defined so that its termination can
        // happen while holding myLockSettingsKeyTypesFromCatalogs. Everything tied to
        // lifeWithinLock below is therefore torn down under the lock that EnsureValidCache reads
        // under.
        var defCatalogWithLock = Lifetimes.Define(EternalLifetime.Instance, "CatalogLifetimeUnderLock", null, myLogger);
        var lifeWithinLock = defCatalogWithLock.Lifetime;
        // When the catalogue's lifetime ends, the inner lifetime is terminated under the lock.
        // This ends the dictionary entries and the invalidation bracket registered against it.
        lifeCatalog.AddAction(() =>
        {
          using (myLockSettingsKeyTypesFromCatalogs.UsingLock(OptionLockTimeout))
          {
            defCatalogWithLock.Terminate();
          }
        });

        using (myLockSettingsKeyTypesFromCatalogs.UsingLock(OptionLockTimeout))
        {
          // The opening action invalidates now, because new types arrive. The closing action
          // invalidates again when the inner lifetime ends, because types disappear.
          // InvalidateCache takes the same lock, so here it re-enters a lock already held.
          lifeWithinLock.AddBracket(() => this.InvalidateCache(), () => this.InvalidateCache());

          // Each type carrying a SettingsKeyAttributeBase becomes a candidate key. A failure to
          // add one type is wrapped with its local name, logged as an algorithm error, and the
          // remaining types are still added.
          foreach (var type in catalog.GetPartsWithAttribute<SettingsKeyAttributeBase>())
          {
            try
            {
              this.mySettingsKeyTypesFromCatalogs.Add(lifeWithinLock, new TypeInWeakAssembly(type), type);
            }
            catch (Exception ex)
            {
              var ex2 = new InvalidOperationException(string.Format("Could not load the settings key {0}.", type.LocalName), ex);
              myLogger.LogAlgorithmError(ex2);
            }
          }
        }
        // do not wait for any trigger to see the changes, always throw away the cache because assemblies might have updated.

      });
    }

    /// <summary>
    /// Enumerates all available root keys.
    /// </summary>
    [NotNull]
    public IEnumerable<SettingsKey> GetRootKeys()
    {
      // Root keys are those left with a null Parent. Keys whose parent could not be resolved are
      // kept out of the map, so they do not show up here as roots.
      return EnsureValidCache().Values.Where(key => key.Parent == null);
    }

    /// <summary>
    /// Invalidates the schema cache.
    /// </summary>
    private void InvalidateCache()
    {
      // Only the flag is cleared; the map is kept, so the next rebuild can reuse keys already
      // built and only remove old ones and add new ones. Replacing the whole tuple lets the
      // unlocked read in EnsureValidCache see the flag and the map as one pair.
      using (this.myLockSettingsKeyTypesFromCatalogs.UsingLock(this.OptionLockTimeout))
      {
        this.myMapTypeToSettingsKey = JetTuple.Of(false, this.myMapTypeToSettingsKey.B);
      }
    }

    /// <summary>
    /// Checks whether there is cache available for <see cref="myMapTypeToSettingsKey"/>, or rebuilds it if there's none.
    /// </summary>
    [NotNull]
    private Dictionary<TypeInWeakAssembly, SettingsKey> EnsureValidCache()
    {
      // The field is read once into a local, so the flag that is checked and the map that is
      // returned come from the same tuple. A valid cache is returned without taking the lock.
      var readCache = this.myMapTypeToSettingsKey;
      if (readCache.A)
      {
        return readCache.B;
      }
      // Another thread may rebuild the cache between the unlocked check above and acquiring the
      // lock, so the flag is checked again inside.
      using (this.myLockSettingsKeyTypesFromCatalogs.UsingLock(this.OptionLockTimeout))
      {
        // someone else may have won while we were waiting
        if (this.myMapTypeToSettingsKey.A)
        {
          return this.myMapTypeToSettingsKey.B;
        }

        // The rebuild works on a copy, so callers still holding the previous map never see it
        // change. Removal runs first, so that dangling keys and all their descendants are gone
        // before new keys look for parents in the map.
        var cache = new Dictionary<TypeInWeakAssembly, SettingsKey>(this.myMapTypeToSettingsKey.B);

        // recollect keys
        Intraspection.EnsureValidCache_RemoveOld(cache, this.mySettingsKeyTypesFromCatalogs);
        Intraspection.EnsureValidCache_AddNew(cache, this.mySettingsKeyTypesFromCatalogs, this.myLogger);

        // Publishes a new tuple with the flag set. It stays valid until the next InvalidateCache.
        this.myMapTypeToSettingsKey = JetTuple.Of(true, cache);
        return cache;
      }
    }

    /// <summary>
    /// Finds particular <see cref="SettingsKey"/> for a specific class type.
    /// </summary>
    [NotNull]
    public SettingsKey GetKey([NotNull] Type typeSettingsClass)
    {
      if (typeSettingsClass == null) throw new ArgumentNullException("typeSettingsClass");

      // The lookup identity is the runtime type's full name plus its short assembly name, the same
      // two parts taken from catalogue types. The runtime Type and its catalogue entry therefore
      // meet at one map key.
      var typeInAssembly = new TypeInWeakAssembly(typeSettingsClass.FullName,
        GetCachedRuntimeAssemblyName(typeSettingsClass.Assembly));

      SettingsKey key;
      // Throws instead of returning null when the type is not in the schema. This includes types
      // whose key creation or parenting failed and was only logged.
      if (!EnsureValidCache().TryGetValue(typeInAssembly, out key))
      {
        throw new InvalidOperationException(
          string.Format(
            "There is no settings key {0} in the settings schema.",
            typeSettingsClass.Name.QuoteIfNeeded()));
      }
      return key;
    }

    /// <summary>
    /// Gets AssemblyName.Name for a runtime assembly. Uses a cache, because <see cref="AssemblyName"/>
    /// is created every time it is asked for.
    /// </summary>
    [NotNull]
    private static string GetCachedRuntimeAssemblyName([NotNull] Assembly assembly)
    {
      if (assembly == null) throw new ArgumentNullException("assembly");

      // The dictionary is ThreadStatic, so each thread builds its own and no lock is needed. It is
      // created lazily because a field initializer would only ever run for one thread. Entries are
      // never removed.
      if (myCacheAssemblyNames == null) myCacheAssemblyNames = new Dictionary<Assembly, string>();
      string shortname;
      if (!myCacheAssemblyNames.TryGetValue(assembly, out shortname))
      {
        // GetName builds a new AssemblyName on each call; only its Name string is kept.
        myCacheAssemblyNames[assembly] = shortname = assembly.GetName().Name;
      }
      return shortname;
    }

    /// <summary>
    /// Holds the stateless rebuild steps. Each one works on dictionaries passed in, and
    /// EnsureValidCache calls them while holding the collector's lock.
    /// </summary>
    private static class Intraspection
    {
      #region Rebuild

      /// <summary>
      /// The order matters. Keys for all newcomers are created first, so parenting can find a
      /// parent among either the newcomers or the existing keys. Entries are read before path
      /// precaching, because the precache walks each key's Entries. Parenting comes before
      /// precaching, because paths are built by following Parent. Keys enter the main map last,
      /// skipping those that could not be parented.
      /// </summary>
      internal static void EnsureValidCache_AddNew(
        [NotNull] Dictionary<TypeInWeakAssembly, SettingsKey> mapTypeToSettingsKey,
        [NotNull] Dictionary<TypeInWeakAssembly, PartCatalogueType> settingsTypesFromCatalogs,
        [NotNull] ILogger logger)
      {
        if (mapTypeToSettingsKey == null) throw new ArgumentNullException("mapTypeToSettingsKey");
        if (settingsTypesFromCatalogs == null) throw new ArgumentNullException("settingsTypesFromCatalogs");
        if (logger == null) throw new ArgumentNullException("logger");

        // Newcomers are catalogue types that have no key in the map yet. Keys already built are
        // kept as they are.
        var typesNewcomingKeys = settingsTypesFromCatalogs.Where(pair => !mapTypeToSettingsKey.ContainsKey(pair.Key))
          .Select(pair => pair.Value).ToList();

        // A type that fails during creation is logged and is missing from keysJustCreated, so it
        // never reaches the map. Any newcomer that names it as parent then fails parenting too.
        var keysJustCreated = EnsureValidCache_AddNew_KeysCreate(typesNewcomingKeys, logger);
        EnsureValidCache_AddNew_KeysReadEntries(keysJustCreated.Values, logger);
        var invalidKeysJustCreated = EnsureValidCache_AddNew_KeysParenting(mapTypeToSettingsKey, keysJustCreated, logger);
        
        EnsureValidCache_AddNew_PhysicalStorageKeyPathPrecache(keysJustCreated.Values, logger);
        EnsureValidCache_AddNew_KeysPushToMainList(keysJustCreated.Values, mapTypeToSettingsKey, invalidKeysJustCreated, logger);
      }

      /// <summary>
      /// Instantiates the schema keys for the supplied catalog settings.
      /// The <see cref="SettingsKey.Parent"/> and entries [<see cref="SettingsKey.Entries"/>] will not be set but
      /// the instances are present so that all types with the entry types that reference settings keys are resolvable in the scope.
      /// </summary>
      private static Dictionary<TypeInWeakAssembly, SettingsKey>
        EnsureValidCache_AddNew_KeysCreate(IEnumerable<PartCatalogueType> typesNewcomingKeys, ILogger logger)
      {
        var map = new Dictionary<TypeInWeakAssembly, SettingsKey>();

        foreach (var type in typesNewcomingKeys)
        {
          try
          {
            var attribute = type.GetSingleAttribute(typeof(SettingsKeyAttributeBase));
            
            var description = attribute.GetProperty<string>(SettingsKeyAttributeBase.ReflectionHelpers.DescriptionPropertyName);
            var localname = SettingsKeyAttributeBase.ReflectionHelpers.GetKeyLocalName(type, attribute);
            var parenttype = SettingsKeyAttributeBase.ReflectionHelpers.GetParentTypeIfNotRoot(attribute);

            PartCatalogueType indextype = null;
            var indexerSerializer = SettingsStoreSerializerType.Auto;
            // Only a SettingsIndexedKeyAttribute makes an indexed key, reading its mapping key
            // type and a serializer guessed for it. For any other key attribute, indextype stays
            // null and a plain SettingsKey is made.
            if (PartHelpers.IsAttributeOfType(attribute, typeof(SettingsIndexedKeyAttribute).AssemblyQualifiedName))
            {
              indextype = attribute.GetProperty<PartCatalogueType>(SettingsIndexedKeyAttribute.ReflectionHelpers.MappingKeyTypePropertyName);
              indexerSerializer = SettingsIndexedKeyAttribute.ReflectionHelpers.GuessKeySerializer(attribute, indextype);
            }

            var def = indextype != null
              ? new SettingsIndexedKey(type, description, localname, parenttype, indextype, indexerSerializer, logger)
              : new SettingsKey(type, description, localname, parenttype, logger);

            // The map key is built from the catalogue type, the same identity used in
            // mySettingsKeyTypesFromCatalogs.
            map.Add(new TypeInWeakAssembly(type), def);
          }
          catch (Exception ex)
          {
            // One bad key class is logged and skipped; the others are still created.
            logger.LogAlgorithmError(ex);
          }
        }
        return map;
      }

      private static void EnsureValidCache_AddNew_KeysPushToMainList(
        IEnumerable<SettingsKey> keysJustCreated,
        IDictionary<TypeInWeakAssembly, SettingsKey> mapTypeToSettingsKey,
        JetHashSet<SettingsKey> invalids,
        ILogger logger)
      {
        foreach (var key in keysJustCreated)
        {
          try
          {
            // These are keys whose parent type was found neither among the newcomers nor in the
            // map. Skipping them keeps a key with an unresolved parent from entering the map as if
            // it were a root.
            if (invalids.Contains(key))
              continue;

            // The map key is taken from the key's runtime class type. Dictionary.Add throws if
            // that identity is already present; the throw is logged as an assertion and the key is
            // dropped.
            mapTypeToSettingsKey.Add(new TypeInWeakAssembly(key.SettingsKeyClassClrType), key);
          }
          catch (Exception ex)
          {
            var ex2 = new InvalidOperationException(string.Format("The settings key {0} could not be added to the storage.", key.LocalName), ex);
            logger.LogAssertion(ex2);
          }
        }
      }

      /// <summary>
      /// Sets parenting between the supplied settings keys.
      /// </summary>
      private static JetHashSet<SettingsKey> EnsureValidCache_AddNew_KeysParenting(
        IDictionary<TypeInWeakAssembly, SettingsKey> mapTypeToSettingsKey, 
        IDictionary<TypeInWeakAssembly, SettingsKey> cacheJustCreatedKeysByType, 
        ILogger logger)
      {
        var invalid = new JetHashSet<SettingsKey>();
        foreach (var key in cacheJustCreatedKeysByType.Values)
        {
          try
          {
            // Root keys have no parent type and need no parenting.
            var parenttype = key.ParentSettingsKeyClassClrType;
            if (parenttype == null)
              continue;

            // Newcomers are searched first and then the existing map. A child and its parent
            // arriving in the same batch therefore link up whatever the enumeration order.
            var parent = cacheJustCreatedKeysByType.TryGetValue(parenttype.Value) ?? mapTypeToSettingsKey.TryGetValue(parenttype.Value);
            if (parent == null)
            {
              // The key is marked invalid before throwing. The throw only carries the message into
              // the catch below, which logs it as an assertion and moves on to the next key.
              invalid.Add(key);
              throw new InvalidOperationException(string.Format("Unresolved reference to parent settings key {0}.", parenttype.Value));
            }
            key.Parent = parent;
          }
          catch (Exception ex)
          {
            var ex2 = new InvalidOperationException(string.Format("The settings key {0} could not be parented.", key.LocalName), ex);
            logger.LogAssertion(ex2);
          }
        }
        return invalid;
      }

      /// <summary>
      /// Populates entries for settings keys in the scope.
      /// </summary>
      private static void EnsureValidCache_AddNew_KeysReadEntries(
        IEnumerable<SettingsKey> keysJustCreated,
        ILogger logger)
      {
        // Keys are grouped by the assembly of their class, so each assembly is opened once by the
        // metadata reader. The non-null locations of all groups form the lookup list used to
        // resolve references between them.
        var groupsInAssembly = keysJustCreated.GroupBy(key => key.SettingsKeyClassClrType.Assembly).ToList();
        var pathsResolveLookup = groupsInAssembly.SelectNotNull(group => group.Key.Location).ToList();
        foreach (var groupInAssembly in groupsInAssembly)
        {
          try
          {
            // An assembly with no file location cannot be opened by path. Its keys are skipped and
            // are never given entries or frozen.
            if (groupInAssembly.Key.Location.IsNullOrEmpty())
            {
              var ex = new InvalidOperationException("Skipping assembly without a location because we cannot process it with metadata reader.");
              logger.LogOuterDataException(ex);
              continue;
            }

            // Resolution errors are collected rather than thrown, so a missing referenced assembly
            // does not stop reading. They are logged once, after the loader's lifetime has ended.
            var errorsAssemblyResolve = new CompoundException();
            // The loader is registered on this lifetime, so it is disposed as soon as this group
            // has been read.
            Lifetimes.Using(lifetime =>
            {
              var loader = new MetadataLoader(PartHelpers.CreateResolver(lifetime, pathsResolveLookup, errors: errorsAssemblyResolve));
              lifetime.AddDispose(loader);

              var assembly = loader.LoadFrom(groupInAssembly.Key.Location, JetFunc<AssemblyNameInfo>.True);
              foreach (var keyInAssembly in groupInAssembly)
              {
                try
                {
                  // Use full class name because it is guaranteed to be unique.
                  var typeKey = assembly.GetTypeInfoFromQualifiedName(keyInAssembly.SettingsKeyClassClrType.FullName, null, false);
                  // Entries are read and then frozen. If reading throws, the error is logged and
                  // that key is left unfrozen, while the other keys in the assembly continue.
                  EnsureValidCache_AddNew_KeysReadEntries_MetaType(keyInAssembly, typeKey, logger);
                  keyInAssembly.FreezeEntries();
                }
                catch (Exception ex)
                {
                  logger.LogAlgorithmError(ex, "Could not read settings key entries.");
                }
              }
            });

            if (errorsAssemblyResolve.Exceptions.Any())
            {
              logger.LogAlgorithmError(errorsAssemblyResolve, "Error resolving assembly references.");
            }
          }
          catch (Exception ex)
          {
            logger.LogAlgorithmError(ex, "Could not read settings key class assembly.");
          }
        }
      }

      /// <summary>
      /// Reads the settings entries based on the supplied key class type.
      /// </summary>
      private static void EnsureValidCache_AddNew_KeysReadEntries_MetaType(
        SettingsKey newcomerKey,
        IMetadataTypeInfo typeKey,
        ILogger logger)
      {
        var members = EnsureValidCache_AddNew_KeysReadEntries_MetaType_GetLocalMembers(typeKey);
        // Base members are merged only when the class derives from something other than object;
        // AddBaseMembers repeats the same check.
        if (typeKey.Base != null && (typeKey.Base.FullName != TypeOf.Object.FullName))
        {
          members = EnsureValidCache_AddNew_KeysReadEntries_MetaType_AddBaseMembers(typeKey, members);
        }

        // Every member is tried, including events and methods. Members without an entry attribute
        // return early in the member reader, and a member that throws is logged without stopping
        // the rest.
        foreach (var member in members)
        {
          try
          {
            EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member(newcomerKey, member);
          }
          catch (Exception ex)
          {
            logger.LogAlgorithmError(ex, "Could not read settings key entry.");
          }
        }
      }

      [NotNull]
      private static IEnumerable<IMetadataTypeMember> EnsureValidCache_AddNew_KeysReadEntries_MetaType_GetLocalMembers([NotNull] IMetadataTypeInfo typeKey)
      {
        if (typeKey == null) throw new ArgumentNullException("typeKey");

        // The sequence is concatenated lazily; members are enumerated only when the caller walks
        // it or turns it into a dictionary.
        IEnumerable<IMetadataTypeMember> members = EmptyList<IMetadataTypeMember>.InstanceList;
        members = members.Concat(typeKey.GetEvents().OfType<IMetadataTypeMember>());
        members = members.Concat(typeKey.GetFields().OfType<IMetadataTypeMember>());
        members = members.Concat(typeKey.GetProperties().OfType<IMetadataTypeMember>());
        members = members.Concat(typeKey.GetMethods().OfType<IMetadataTypeMember>());
        return members;
      }

      /// <summary>
      /// Adds base type members not overriden by derived type member definitions.
      /// </summary>
      /// <param name="typeKey">The derived type member.</param>
      /// <param name="members">Expects the members for the <see cref="typeKey"/>.</param>
      [NotNull]
      private static IEnumerable<IMetadataTypeMember> EnsureValidCache_AddNew_KeysReadEntries_MetaType_AddBaseMembers(
        [NotNull] IMetadataTypeInfo typeKey, [NotNull] IEnumerable<IMetadataTypeMember> members)
      {
        if (typeKey == null) throw new ArgumentNullException("typeKey");
        if (members == null) throw new ArgumentNullException("members");

        if (typeKey.Base == null || (typeKey.Base.FullName == TypeOf.Object.FullName))
          return members;

        // ToDictionary requires distinct member names and throws otherwise. Such an exception
        // propagates up to the per-key catch in KeysReadEntries.
        var ret = members.ToDictionary(member => member.Name, JetFunc<IMetadataTypeMember>.Identity);

        // Walks the whole base chain. Names already present are not replaced, so the nearest
        // declaration wins: if both the derived class and its base declare Foo, only the derived
        // Foo is read.
        for (IMetadataClassType @base = typeKey.Base; @base != null; @base = @base.GetBaseType())
        {
          // An unresolved base type aborts the whole key, rather than letting it read an
          // incomplete member set.
          if (!@base.IsResolved)
          {
            var ex = new InvalidOperationException(string.Format(
              "Could not resolve base type {0} when processing {1} settings key class members.",
              @base.FullName.GetLocalNameFromFullTypeName(), typeKey.FullyQualifiedName.GetLocalNameFromFullTypeName()));
            throw ex;
          }
          var membersBase = EnsureValidCache_AddNew_KeysReadEntries_MetaType_GetLocalMembers(@base.Type);
          foreach (var member in membersBase)
          {
            if (!ret.ContainsKey(member.Name))
            {
              ret[member.Name] = member;
            }
          }
        }

        return ret.Values;
      }

      /// <summary>
      /// Reads a settings entry at the specific member.
      /// </summary>
      private static void EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member(
        SettingsKey newcomerKey,
        IMetadataTypeMember member)
      {
        // Attributes are matched by full type name on the metadata member. A member with neither
        // attribute is not a settings entry.
        var metaMemberAttrScalar = member.HasCustomAttribute(typeof(SettingsEntryAttribute).FullName);
        var metaMemberAttrIndexed = member.HasCustomAttribute(typeof(SettingsIndexedEntryAttribute).FullName);
        if (!metaMemberAttrScalar && !metaMemberAttrIndexed)
          return;

        // A member carrying both the scalar and the indexed attribute is rejected.
        if (metaMemberAttrScalar)
        {
          if (metaMemberAttrIndexed)
          {
            var ex = new InvalidOperationException(
              string.Format("The settings key member {0} has incompatible settings store attibutes on it. Only one at a time could be used.", member.Name));
            throw ex;
          }
        }

        var metaMemberField = member as IMetadataField;
        var metaMemberProperty = member as IMetadataProperty;
        // Events and methods that carry an entry attribute end up here and are rejected.
        if (metaMemberField == null && metaMemberProperty == null)
        {
          var ex = new InvalidOperationException(
            string.Format("The settings key member {0} cannot be annotated as a settings entry because it's not a field nor a property.", member.Name));
          throw ex;
        }

        if (metaMemberField != null && metaMemberField.IsStatic)
        {
          throw new InvalidOperationException(
            string.Format("The settings key member {0} is a static field and cannot be used as a settings entry.", member.Name));
        }

        // Uses the field type for fields and the declared property type for properties.
        var typeMember = metaMemberField != null ? metaMemberField.Type : metaMemberProperty.Type;
        if (typeMember == null)
        {
          throw new InvalidOperationException(
            string.Format("Could not get the type of the member."));
        }

        // After the checks above, exactly one of these two branches runs.
        if (metaMemberAttrScalar)
          EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_EntryScalar(newcomerKey, typeMember, member);
        if (metaMemberAttrIndexed)
          EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_EntryMap(newcomerKey, typeMember, member);
      }

      private static void EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_EntryScalar(
        SettingsKey newcomerKey,
        IMetadataType typeMember,
        IMetadataTypeMember member)
      {
        // Single throws if the attribute is present more than once. The metadata attribute is
        // turned into a part attribute, so the same ReflectionHelpers can read its properties.
        var part = PartHelpers.CreatePartAttribute(member.GetCustomAttributes(typeof(SettingsEntryAttribute).FullName).Single(), new FlyweightPartFactory());
        var localname = SettingsEntryAttributeBase.ReflectionHelpers.GetEntryLocalName(member.Name, part);
        var serializer = SettingsEntryAttributeBase.ReflectionHelpers.GuessValueSerializer(part, typeMember);

        var description = part.GetProperty<string>(SettingsEntryAttributeBase.ReflectionHelpers.DescriptionPropertyName);
        // The default value is read with TryGetProperty, because the attribute may not set one.
        var defval = part.TryGetProperty<object>(SettingsEntryAttribute.ReflectionHelpers.DefaultValuePropertyName);

        // The storage type depends on both the member's full type name and the serializer chosen
        // for it.
        var storageValueType = SettingsStorageHelpers.GetSettingsStorageSerializedType(typeMember.FullName, serializer);

        var typeValue = EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_CreatePartType(typeMember);

        // The new object is not kept here. Passing newcomerKey to the constructor is the only link
        // between the entry and its key.
        new SettingsScalarEntry(localname, newcomerKey, description, typeValue,
          member.Name, storageValueType, defval, serializer);
      }

      private static void EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_EntryMap(
        SettingsKey newcomerKey,
        IMetadataType typeMember,
        IMetadataTypeMember member)
      {
        var part = PartHelpers.CreatePartAttribute(member.GetCustomAttributes(typeof(SettingsIndexedEntryAttribute).FullName).Single(), new FlyweightPartFactory());
        var localname = SettingsEntryAttributeBase.ReflectionHelpers.GetEntryLocalName(member.Name, part);
        var description = part.GetProperty<string>(SettingsEntryAttributeBase.ReflectionHelpers.DescriptionPropertyName);
        
        var entryPartType = EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_CreatePartType(typeMember);

        // An indexed entry must be declared as IIndexedEntry with exactly two type arguments. The
        // generic definition is compared by full name.
        var classType = (typeMember as IMetadataClassType);
        if (classType == null || classType.Type.FullyQualifiedName != typeof (IIndexedEntry<,>).FullName || classType.Arguments.Length != 2)
        {
          var ex = new InvalidOperationException(string.Format(
            "Unexpected map entry member type in the key class. The field or property should be of type {0}.",
            typeof (IIndexedEntry<,>).Name));
          throw ex;
        }

        // Argument 0 is the index key type and argument 1 is the value type. Each gets its own
        // part type, serializer guess and storage type below.
        var keyType = classType.Arguments[0];
        var valueType = classType.Arguments[1];
        
        var keyPartObsolete = EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_CreatePartType(keyType);
        var valuePartObsolete = EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_CreatePartType(valueType);

        var keySerializerHint = SettingsIndexedEntryAttribute.ReflectionHelpers.GuessKeySerializer(part, keyType);
        var valueSerializerHint = SettingsEntryAttributeBase.ReflectionHelpers.GuessValueSerializer(part, valueType);

        var keyStorageType = SettingsStorageHelpers.GetSettingsStorageSerializedType(keyPartObsolete.FullName, keySerializerHint);
        var valueStorageType = SettingsStorageHelpers.GetSettingsStorageSerializedType(valuePartObsolete.FullName, valueSerializerHint);

        new SettingsIndexedEntry(localname, newcomerKey, description, entryPartType,
          member.Name, keySerializerHint, valueSerializerHint, keyStorageType, valueStorageType,
          keyPartObsolete, valuePartObsolete);
      }

      /// <summary>
      /// Creates a new settings class instance loader for a specific settings class type.
      /// </summary>
      [NotNull]
      private static PartCatalogueType EnsureValidCache_AddNew_KeysReadEntries_MetaType_Member_CreatePartType([NotNull] IMetadataType typeMetadata)
      {
        if (typeMetadata == null) throw new ArgumentNullException("typeMetadata");

        // Rejected when the metadata type's full name equals that of the Nullable<> definition.
        if (typeMetadata.FullName == typeof (Nullable<>).FullName)
        {
          throw new InvalidOperationException(string.Format(
            "A settings entry cannot be of type {0} because values of this type cannot be boxed — that is, represented as a CLR System.Object.",
            typeof (Nullable<>).FullName));
        }

        // The assembly qualification becomes the part type's AssemblyNameInfo, so an empty one is
        // rejected instead of producing a type with no assembly.
        var nameAssemblyQualified = typeMetadata.AssemblyQualification;
        if (nameAssemblyQualified.IsEmpty())
        {
          throw new InvalidOperationException(
            string.Format("The metadata type {0} is missing assembly qualification.", typeMetadata.FullName));
        }

        // The pack is empty and the remaining arguments are null, so the part type carries only
        // its name and assembly.
        return new PartCatalogueType(typeMetadata.FullName, /*pack*/"",
          new PartCatalogueAssembly(new AssemblyNameInfo(nameAssemblyQualified), null), null);
      }

      /// <summary>
      /// Checks intermediate nodes without defined <see cref="SettingsKey.CachedPathComponents"/> and
      /// recursively adds the relative path to the layout in the settings storage schema.
      /// </summary>
      private static void EnsureValidCache_AddNew_PhysicalStorageKeyPathPrecache(
        [NotNull] IEnumerable<SettingsKey> keys, ILogger logger)
      {
        if (keys == null) throw new ArgumentNullException("keys");

        var cacheInvalidPathsFromRoot = new List<SettingsKey>();
        foreach (var key in keys)
        {
          // Keys that already have a path are skipped. This includes keys filled in as ancestors
          // of an earlier key in this same loop.
          if (key.CachedPathComponents != null)
            continue;

          // One list is reused for every key, so it is cleared before each climb.
          cacheInvalidPathsFromRoot.Clear();
          SettingsKey cached;
          // Climbs from the key toward the root and stops at the first ancestor that already has a
          // path, including that ancestor as the last item. If no ancestor has a path, the root is
          // last. Example: key C under B under A, with only A cached, gives the list C, B, A.
          for (cached = key; cached != null; cached = cached.Parent)
          {
            cacheInvalidPathsFromRoot.Add(cached);
            if (cached.CachedPathComponents != null)
              break;
          }

          // Starts from the cached ancestor's path, or from an empty path if the climb reached the
          // root without finding one.
          var path = cacheInvalidPathsFromRoot.Last().CachedPathComponents ?? EmptyArray<SchemaStorageKeyPathComponent>.Instance;
          // Walks back down from the top, so each key's path is its parent's path plus its own
          // local name. In the example, A is skipped as already cached, B gets A's path plus B,
          // and C gets B's path plus C.
          for (var i = cacheInvalidPathsFromRoot.Count - 1; i >= 0; i--)
          {
            var pathForKey = cacheInvalidPathsFromRoot[i];
            if (pathForKey.CachedPathComponents != null)
            {
              // Only the topmost item in the list may already carry a path; any other is logged as
              // an assertion and then overwritten.
              if (i == (cacheInvalidPathsFromRoot.Count - 1))
                continue;
              
              logger.LogAssertion(new InvalidOperationException("A non-last parent has CachedPathComponents unexpectedly defined."));
            }

            // the path to the key itself (the other components added below are for its entries)
            var infogeneric = new SchemaStorageKeyPathComponent { Component = KeyPathComponent.FromString(pathForKey.LocalName) };
            // For an indexed key, the component records the key that needs an index value at this
            // level of the storage path.
            if (pathForKey.IsIndexed)
            {
              infogeneric.IndexRequired = (SettingsIndexedKey) pathForKey;
            }
            // Add returns the extended path, which becomes the prefix for the next key down the
            // list.
            path = path.Add(infogeneric);
            pathForKey.CachedPathComponents = path;

            // for each entry the same path as for the key with additional node for the entry
            foreach (var entry in pathForKey.Entries)
            {
              // Each entry's path is its key's path plus one component for the entry's local name,
              // for example A, B, C, Entry.
              entry.CachedPathComponents = path.Add(new SchemaStorageKeyPathComponent {Component = KeyPathComponent.FromString(entry.LocalName)});
            }
          }
        }
      }

      #endregion

      #region Invalidate

      /// <summary>
      /// Removes the supplied metatypes if they are removed from the product parts catalogs set.
      /// </summary>
      internal static void EnsureValidCache_RemoveOld(
        [NotNull] Dictionary<TypeInWeakAssembly, SettingsKey> mapTypeToSettingsKey,
        [NotNull] Dictionary<TypeInWeakAssembly, PartCatalogueType> settingsKeysFromCatalogs)
      {
        if (mapTypeToSettingsKey == null) throw new ArgumentNullException("mapTypeToSettingsKey");
        if (settingsKeysFromCatalogs == null) throw new ArgumentNullException("settingsKeysFromCatalogs");

        // invalidInitial becomes the full set of keys to drop: first the keys whose types left the
        // catalogues, then every descendant found breadth-first through Children.
        var invalidInitial = new HashSet<SettingsKey>();
        var invalidTraversal = new Queue<SettingsKey>();
        foreach (var pair in mapTypeToSettingsKey)
        {
          if (!settingsKeysFromCatalogs.ContainsKey(pair.Key))
          {
            // HashSet.Add returns false for a key already seen, so each key is queued at most
            // once, even if it is reached twice.
            if (invalidInitial.Add(pair.Value))
            {
              invalidTraversal.Enqueue(pair.Value);
            }
          }
        }

        while (invalidTraversal.Any())
        {
          var invalid = invalidTraversal.Dequeue();
          foreach (var child in invalid.Children)
          {
            if (invalidInitial.Add(child))
            {
              invalidTraversal.Enqueue(child);
            }
          }
        }
        foreach (var invalid in invalidInitial)
        {
          // A removed key is detached only if its parent's type is still in the map at this point
          // in the loop. A key whose parent was removed earlier in the loop keeps its Parent
          // reference.
          if (invalid.ParentSettingsKeyClassClrType != null && mapTypeToSettingsKey.ContainsKey(invalid.ParentSettingsKeyClassClrType.Value))
          {
            invalid.Parent = null;
          }
          // Removes by the key's runtime class identity, the same identity it was added under in
          // KeysPushToMainList.
          mapTypeToSettingsKey.Remove(new TypeInWeakAssembly(invalid.SettingsKeyClassClrType));
        }
      }

      #endregion
    }

    /// <summary>
    /// Generic type including assembly and type name is used instead of <see cref="PartCatalogueType"/>,
    /// because we want this list to be able to keep types that disappeared from the product parts catalog set,
    /// because we will need to remove their corresponding <see cref="SettingsKey"/> afterwards.
    /// </summary>
    internal struct TypeInWeakAssembly : IEquatable<TypeInWeakAssembly>
    {
      /// <summary>
      /// Identity is the full type name plus the short assembly name only, ignoring assembly
      /// version and culture.
      /// </summary>
      public readonly string FullTypeName;
      public readonly string ShortAssemblyName;

      public TypeInWeakAssembly([NotNull] string fullTypeName, [NotNull] string shortAssemblyName)
      {
        if (fullTypeName == null) throw new ArgumentNullException("fullTypeName");
        if (shortAssemblyName == null) throw new ArgumentNullException("shortAssemblyName");

        FullTypeName = fullTypeName;
        ShortAssemblyName = shortAssemblyName;
      }

      /// <summary>
      /// Catalogue-side identity, taken from the part type and the name of its catalogue assembly.
      /// </summary>
      public TypeInWeakAssembly([NotNull] PartCatalogueType parttype)
        : this(parttype.FullName, parttype.Assembly.AssemblyName.Name)
      {}

      /// <summary>
      /// Runtime-side identity. GetName().Name yields the simple assembly name, which matches the
      /// catalogue-side form.
      /// </summary>
      public TypeInWeakAssembly([NotNull] Type runtype)
        : this(runtype.FullName, runtype.Assembly.GetName().Name)
      { }

      public bool Equals(TypeInWeakAssembly other)
      {
        // Both names are compared with ordinal string equality through object.Equals.
        return Equals(other.FullTypeName, FullTypeName) && Equals(other.ShortAssemblyName, ShortAssemblyName);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        // Instances of any other type, including other structs, compare unequal.
        if (obj.GetType() != typeof (TypeInWeakAssembly)) return false;

        return Equals((TypeInWeakAssembly) obj);
      }

      public override int GetHashCode()
      {
        unchecked
        {
          // Combines the two string hashes. unchecked lets the multiplication wrap on overflow
          // instead of throwing, and a null part hashes as 0.
          return ((FullTypeName != null ? FullTypeName.GetHashCode() : 0) * 397) ^ (ShortAssemblyName != null ? ShortAssemblyName.GetHashCode() : 0);
        }
      }

      public static bool operator ==(TypeInWeakAssembly left, TypeInWeakAssembly right)
      {
        return left.Equals(right);
      }

      public static bool operator !=(TypeInWeakAssembly left, TypeInWeakAssembly right)
      {
        return !left.Equals(right);
      }

      public override string ToString()
      {
        // Prints the type name and short assembly name separated by " @ ", each quoted if
        // QuoteIfNeeded decides so.
        return string.Format("{0} @ {1}", FullTypeName.QuoteIfNeeded(), ShortAssemblyName.QuoteIfNeeded());
      }
    }
  }
}
