using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.Util;
namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <summary>
  /// Builds storage paths as '/'-separated strings or component lists, and parses changed paths
  /// back into key and entry instances.
  /// </summary>
  public static class StoreToStorageTranslation
  {
    [NotNull]
    public static string SettingsEntry_To_StorageKey([NotNull] SettingsEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] ILogger logger)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (logger == null)
        throw new ArgumentNullException("logger");
      // Example: an entry "E" under key "A" gives "A/E".
      return SettingsKey_To_StorageKey(entry.Parent, keyIndices, logger) + PathComposition.KeyPathSeparator + entry.LocalName;
    }

    /// <summary>
    /// Provides path to value serialized as <see cref="string"/> as attribute of entry XML element
    /// </summary>
    [NotNull]
    public static string SettingsEntryValueAttribute_To_StorageKey([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> mappingKeys, [NotNull] ILogger logger)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (logger == null)
        throw new ArgumentNullException("logger");
      // Example: a scalar entry "E" under key "A" gives "A/E/@EntryValue".
      return SettingsEntry_To_StorageKey(entry, mappingKeys, logger) + PathComposition.KeyPathSeparator
             + PathComposition.MetadataPrefix + Metadata.EntryValue;
    }

    /// <summary>
    ///   <para>Converts a settings key into the path of the XML element that stores the key.</para>
    /// </summary>
    /// <param name="key">
    ///   <para>The key.</para>
    /// </param>
    /// <param name="keyIndices">
    ///   <para>The indices specifying the position of each <see cref="T:SettingsIndexedKey">indexed key</see> included in the key, if any.</para>
    /// </param>
    /// <param name="logger"></param>
    /// <returns>
    ///   <para>The XML element path that stores the settings key.</para>
    /// </returns>
    /// <exception cref="T:System.ArgumentNullException">
    ///   <para> <paramref name="key" /> is <see langword="null" />.</para>
    /// </exception>
    /// <exception cref="T:System.InvalidOperationException">
    ///   <para> An index value for an indexed key is not provided or cannot be mapped.</para>
    /// </exception>
    /// <exception cref="T:System.ArgumentOutOfRangeException">
    ///   <para> The runtime type of an index value provided for an indexed key is not compatible with the index type declared for the key.</para>
    /// </exception>
    [NotNull]
    public static string SettingsKey_To_StorageKey([NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] ILogger logger)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      if (logger == null)
        throw new ArgumentNullException("logger");
      StringBuilder stringBuilder = new StringBuilder();
      // The recursion builds the parent chain first, so each ancestor's index, if any, comes right
      // after that ancestor's name.
      if (key.Parent != null)
      {
        stringBuilder.Append(SettingsKey_To_StorageKey(key.Parent, keyIndices, logger));
        stringBuilder.Append(PathComposition.KeyPathSeparator);
      }
      stringBuilder.Append(key.LocalName);
      SettingsIndexedKey settingsIndexedKey = key as SettingsIndexedKey;
      if (settingsIndexedKey != null)
      {
        // A missing index throws, but Missing.Value is accepted. It means the path stops at the
        // key name, with no index component after it.
        object index = keyIndices != null ? CollectionUtil.TryGetValue(keyIndices, key) : null;
        if (index == null)
          throw new InvalidOperationException(string.Format("An index must be specified for the indexed key {0}.", key.LocalName));
        if (index != Missing.Value)
        {
          // A type mismatch is only logged. The index is still serialized and appended below.
          if (!settingsIndexedKey.IndexClrType.Bind().IsInstanceOfType(index))
          {
            var exception = new ArgumentOutOfRangeException("keyIndices", index, "The index value specified for key {0} cannot be used with that key because the runtime types are incompatible.");
            logger.LogOuterDataException(exception);
          }
          stringBuilder.Append(PathComposition.KeyPathSeparator);
          // Example: key "A" with an indexed child "B" whose index serializes to "x" gives
          // "A/B/=x". If serialization fails, the result is "A/B/@InvalidKeyIndex" instead.
          string localNameOrNull = SettingsEntryToSettingsStorageSerialization.SerializeKeyIndexToStorageKey(settingsIndexedKey, index, logger);
          if (localNameOrNull != null)
          {
            stringBuilder.Append(PathComposition.ValueInLocalNamePrefix);
            stringBuilder.Append(localNameOrNull);
          }
          else
          {
            stringBuilder.Append(PathComposition.MetadataPrefix);
            stringBuilder.Append(Metadata.InvalidKeyIndex);
          }
        }
      }
      return stringBuilder.ToString();
    }


    /// <summary>
    /// Adds one index component to an existing path. A failed serialization becomes the
    /// invalid-key-index marker rather than an exception.
    /// </summary>
    [NotNull]
    public static string AppendIndex([NotNull] string sKeyBase, [NotNull] SettingsIndexedKey key, [NotNull] object index, [NotNull] ILogger logger)
    {
      if (sKeyBase == null)
        throw new ArgumentNullException("sKeyBase");
      if (key == null)
        throw new ArgumentNullException("key");
      if (index == null)
        throw new ArgumentNullException("index");
      if (logger == null)
        throw new ArgumentNullException("logger");
      string localNameOrNull = SettingsEntryToSettingsStorageSerialization.SerializeKeyIndexToStorageKey(key, index, logger);
      if (localNameOrNull != null)
        return sKeyBase + PathComposition.KeyPathSeparator
               + PathComposition.ValueInLocalNamePrefix + localNameOrNull;
      else
        return sKeyBase + PathComposition.KeyPathSeparator
               + PathComposition.MetadataPrefix + Metadata.InvalidKeyIndex;
    }

    [NotNull]
    public static string AppendIndex([NotNull] string sKeyBase, [NotNull] SettingsIndexedEntry entry, [NotNull] object index, [NotNull] ILogger logger)
    {
      if (sKeyBase == null)
        throw new ArgumentNullException("sKeyBase");
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (index == null)
        throw new ArgumentNullException("index");
      if (logger == null)
        throw new ArgumentNullException("logger");
      // Same as the key overload, but a failed serialization gets the invalid-entry-index marker.
      string localNameOrNull = SettingsEntryToSettingsStorageSerialization.SerializeEntryIndexToStorageKey(entry, index, logger);
      if (localNameOrNull != null)
        return sKeyBase + PathComposition.KeyPathSeparator
               + PathComposition.ValueInLocalNamePrefix + localNameOrNull;
      else
        return sKeyBase + PathComposition.KeyPathSeparator
               + PathComposition.MetadataPrefix + Metadata.InvalidEntryIndex;
    }

    [NotNull]
    public static string AppendMetadata([NotNull] string sKeyBase, [NotNull] string sMetadataName)
    {
      if (sKeyBase == null)
        throw new ArgumentNullException("sKeyBase");
      if (sMetadataName == null)
        throw new ArgumentNullException("sMetadataName");
      // Example: "A" plus "KeyDescription" gives "A/@KeyDescription".
      return sKeyBase + PathComposition.KeyPathSeparator + PathComposition.MetadataPrefix + sMetadataName;
    }

    [NotNull]
    public static string AppendLocalName([NotNull] string sKeyBase, [NotNull] string sLocalName)
    {
      if (sKeyBase == null)
        throw new ArgumentNullException("sKeyBase");
      if (sLocalName == null)
        throw new ArgumentNullException("sLocalName");
      return sKeyBase + PathComposition.KeyPathSeparator + sLocalName;
    }

    [NotNull]
    public static IList<SettingsStoreChangeArgs.SettingsKeyInstance> ParseStorageKeys([NotNull] JetHashSetSorted<KeyPathComponents> keys,
      [NotNull] ISettingsSchema schema, [NotNull] ILogger logger)
    {
      if (keys == null)
        throw new ArgumentNullException("keys");
      if (schema == null)
        throw new ArgumentNullException("schema");
      if (logger == null)
        throw new ArgumentNullException("logger");
      IList<SettingsStoreChangeArgs.SettingsKeyInstance> rootinstances = new List<SettingsStoreChangeArgs.SettingsKeyInstance>();
      List<StorageKeyParsedComponent> parsercache = new List<StorageKeyParsedComponent>();
      // Each changed path is parsed on its own and adds to the shared tree in rootinstances. A
      // failure, such as SingleOrDefault throwing on duplicate schema names, is logged and skips
      // only that path.
      foreach (var change in keys)
      {
        try
        {
          ParseStorageKeys_Key(rootinstances, change, schema, parsercache, logger);
        }
        catch (Exception exception)
        {
          logger.LogAlgorithmError(exception);
        }
      }
      return rootinstances;
    }

    private static void ParseStorageKeys_Key([NotNull] IList<SettingsStoreChangeArgs.SettingsKeyInstance> rootinstances, [NotNull] KeyPathComponents change,
      [NotNull] ISettingsSchema schema, List<StorageKeyParsedComponent> parsercache, [NotNull] ILogger logger)
    {
      if (rootinstances == null)
        throw new ArgumentNullException("rootinstances");
      if (change.Components == null)
        throw new ArgumentNullException("change");
      if (logger == null)
        throw new ArgumentNullException("logger");
      if (schema == null)
        throw new ArgumentNullException("schema");
      IList<KeyPathComponent> tokens = new ListWithoutPrefix<KeyPathComponent>(change.Components);

      if (tokens.IsEmpty())
      {
        // cleaning cache since we did no parsing with it
        parsercache.Clear();
        return;
      }

      // getting root key chain of instances specified by previously logged path
      SettingsStoreChangeArgs.SettingsKeyInstance chParentKey = null;
      SettingsStoreChangeArgs.SettingsEntryInstance chParentEntry = null;

      // caching mechanism tries to find max cached elements we can re-use
      int nCachePrefix = Math.Min(tokens.Count, parsercache.Count);

      // we expect to find matching cached element within nCachePrefix
      int nParserPos = 0;
      for (; nParserPos < nCachePrefix; nParserPos++)
      {
        if (tokens[nParserPos] != parsercache[nParserPos].Token)
          break;
      }

      // nParserPos points to cache position of the nearest NON-matching element 
      // decrement it to refer to last matching cache element
      nParserPos--;

      // we are looking for previously cached item containing key or entry instance
      // this is to re-use key or entry instance from cache as channel instance for
      // parsing next tokens
      for (; nParserPos >= 0; nParserPos--)
      {
        if (parsercache[nParserPos].EntryInstance != null)
          break;
        if (parsercache[nParserPos].EntryInstance != null)
          break;
      }

      if (nParserPos >= 0)
      {
        chParentKey = parsercache[nParserPos].KeyInstance;
        chParentEntry = parsercache[nParserPos].EntryInstance;
        // A slot holding neither instance is the name token of an indexed key or entry; the
        // instance sits on the index token after it. A slot like that must never end up as the
        // resume point, so the cache is dropped and parsing restarts from the root.
        if (chParentKey == null && chParentEntry == null)
        {
          logger.LogAlgorithmError(new InvalidOperationException("Failed to skip NULL instance cached tokens."));
          parsercache.Clear();
          nParserPos = -1;
        }
      }

      // Moves to the first token that still needs parsing. Cache slots from here on belong to the
      // previous path and are cut off, so the cache lines up token for token with the current path
      // again.
      nParserPos++;

      // erasing rest of the missed cache 
      parsercache.RemoveRange(nParserPos, parsercache.Count - nParserPos);

      // we are going to look for each additional token
      while (nParserPos < tokens.Count)
      {
        // fetching next token
        KeyPathComponent token = tokens[nParserPos];
        nParserPos++;

        // for empty path there is nothing to parse, just exit
        if (token.IsEmpty())
          return;

        // process metadata tokens
        if (token.GetFirstChar() == PathComposition.MetadataPrefix)
        {
          // A metadata token ends the path. It can only mark the current key or entry as changed
          // itself and is never a parent of anything.
          ParseStorageKeys_Key_Metadata(chParentEntry, chParentKey, token, tokens, nParserPos);
          return;
        }

        // otherwise entries/keys cant be nested in other entries..
        string sLocalName = token.GetPathComponentSlow();
        
        // verify whether name suits C# format
        if (!SettingsStorageHelpers.IsValidLocalName(sLocalName))
          return;

        // Only keys have children. A name token under an entry makes the path invalid, so parsing
        // stops there.
        if (chParentEntry != null)
        {
          // scalars cant be nested in other scalars..
          return;
        }

        // find out potential token of entry/key index
        string indexString = null;
        // A default component stands for "no index". Line 386 tests it to decide whether one cache
        // slot or two is written.
        KeyPathComponent indexToken = new KeyPathComponent ();
        if (nParserPos < tokens.Count)
        {
          KeyPathComponent token1 = tokens[nParserPos];
          // An index is stored as its own path component after the name, marked with the '='
          // prefix. Example: "Key/=abc" has the index text "abc".
          if (token1.GetFirstChar() == PathComposition.ValueInLocalNamePrefix)
          {
            indexString = token1.GetTextWithoutFirstCharSlow();
            indexToken = token1;
            nParserPos++;
          }
        }

        // we are going to look for instance of the key within parent key (or root schema)
        string sLocalNameAndIndex = SettingsStoreChangeArgs.SettingsKeyInstance.CombineLocalNameAndIndex(sLocalName, indexString);

        // Key instances at the top level go into rootinstances, the list this whole parse returns.
        IList<SettingsStoreChangeArgs.SettingsKeyInstance> pchsubkeys = chParentKey != null
          ? chParentKey.Children
          : rootinstances;

        // Children lists are searched by combined name and index, so differently indexed instances
        // of one key stay separate. Every insert goes through InsertAt on the search result, which
        // keeps the list sorted for later searches.
        BinarySearchResult<SettingsStoreChangeArgs.SettingsKeyInstance> fsearchsubk = pchsubkeys.BinarySearch(sLocalNameAndIndex,
          SettingsStoreChangeArgs.SettingsKeyInstance.FGetLocalNameAndIndex);

        SettingsStoreChangeArgs.SettingsKeyInstance subkchannel = null;
        SettingsStoreChangeArgs.SettingsEntryInstance subechannel = null;

        // key instance with 'key[@index]/..' already known
        if (fsearchsubk.IsHit)
          subkchannel = fsearchsubk.HitItem;

        else
        {
          // if no instance is found we need to verify it within schema description
          // since key instances can be skipped, even if they are logged or not

          IEnumerable<SettingsKey> keys = chParentKey != null
            ? chParentKey.SettingsKey.Children
            : schema.RootKeys;

          SettingsKey sk = keys.SingleOrDefault(k => k.LocalName == sLocalName);
          if (sk!= null)
          {
            // checking whether instance needs index and it matches in the same time 
            if (sk.IsIndexed != !StringUtil.IsEmpty(indexString))
              return;

            subkchannel = new SettingsStoreChangeArgs.SettingsKeyInstance(sk, indexString, logger);
            fsearchsubk.InsertAt(subkchannel);
          }
          else
          {
            // at this point we realized that the value we are looking up is
            // either an unknown key, an unknown root key, or an entry..

            // unknown key or an unknown root key
            if (chParentKey == null)
              return;

            // looking for the entry
            BinarySearchResult<SettingsStoreChangeArgs.SettingsEntryInstance> fsearchsube = chParentKey.Entries.BinarySearch(sLocalNameAndIndex,
                                                  SettingsStoreChangeArgs.SettingsEntryInstance.FGetLocalNameAndIndex);

            if (fsearchsube.IsHit)
            {
              // this an already known entry instance type
              subechannel = fsearchsube.HitItem;
            }
            else
            {
              // looking for a scalar entry
              SettingsEntry se = chParentKey.SettingsKey.Entries.SingleOrDefault(e => e.LocalName == sLocalName);
              if (se == null)
                return;

              // checking whether entry needs index and it matches in the same time 
              if (se.IsIndexed != !StringUtil.IsEmpty(indexString))
                return;

              // creating new instance (delayed run time instance creation)
              subechannel = new SettingsStoreChangeArgs.SettingsEntryInstance(se, indexString, logger);
              fsearchsube.InsertAt(subechannel);
            }
          }
        }

        // we either personaly know lookup key or entry instance for the path fragment 
        // or we know one person that knows them

        chParentKey = subkchannel;
        chParentEntry = subechannel;

        // For an indexed name, the name token gets a slot with no instances and the index token
        // gets the instance. A later path can then only resume after the index has matched too.
        if (indexToken.IsEmpty())
        {
          // no idex => caching keys/entries hierarchy up till this point
          parsercache.Add(new StorageKeyParsedComponent
            {
              Token = token,
              KeyInstance = subkchannel,
              EntryInstance = subechannel
            });
        }
        else
        {
          // having either keyinstance or entryinstance caching index for its direct cache/parser parent
          parsercache.Add(new StorageKeyParsedComponent
            {
              Token = token,
              KeyInstance = null,
              EntryInstance = null
            });
          parsercache.Add(new StorageKeyParsedComponent
            {
              Token = indexToken,
              KeyInstance = subkchannel,
              EntryInstance = subechannel
            });
        }
      }
    }

    private struct StorageKeyParsedComponent
    {
      [CanBeNull] public KeyPathComponent Token;
      [CanBeNull] public SettingsStoreChangeArgs.SettingsKeyInstance KeyInstance;
      [CanBeNull] public SettingsStoreChangeArgs.SettingsEntryInstance EntryInstance;
    }

    /// <summary>
    /// Expects nParserPos to point just past the metadata token. Only certain metadata names count
    /// as a change of the instance itself; every other name is ignored.
    /// </summary>
    private static void ParseStorageKeys_Key_Metadata(SettingsStoreChangeArgs.SettingsEntryInstance chParentEntry,
      SettingsStoreChangeArgs.SettingsKeyInstance chParentKey, KeyPathComponent pathcomponent, IList<KeyPathComponent> tokens, int nParserPos)
    {
      // we expect metadata to be the last component
      if (nParserPos < tokens.Count)
        return;

      string sMetadata = pathcomponent.GetTextWithoutFirstCharSlow();

      if (!SettingsStorageHelpers.IsValidLocalName(sMetadata))
        return;

      // metadata can say whether an ENTRY has been changed itself

      if (chParentEntry != null)
      {
        if (chParentEntry.SettingsEntry.IsIndexed)
        {
          // For indexed entries, a change shows up as an indexed value or a removed index. For
          // scalar entries, the only change marker is the entry value.
          if (sMetadata == Metadata.EntryIndexedValue || sMetadata == Metadata.EntryIndexRemoved)
          {
            chParentEntry.IsChangedItself = true;
          }
        }
        else
        {
          if (sMetadata == Metadata.EntryValue)
          {
            chParentEntry.IsChangedItself = true;
          }
        }
      }
      else
      {
        // Only indexed keys can be flagged, and only through the index-defined marker.
        if (chParentKey != null && chParentKey.SettingsKey.IsIndexed)
        {
          if (sMetadata == Metadata.KeyIndexDefined)
          {
            chParentKey.IsChangedItself = true;
          }
        }
      }
    }

    /// <summary>
    ///   <para>Converts a settings key into the path of the XML element that stores the key.</para> * <para /></summary>
    /// <param name="keyPathComponents"> The buffer for key path components.</param>
    /// <param name="key"> The key.</param>
    /// <param name="keyIndices">
    ///   <para>The indices specifying the position of each indexed key included in the key, if any.</para>
    /// </param>
    /// <param name="logger"> Log target.</param>
    /// <param name="FCallAfterEachIndexedKey"> The function to call after each indexed key is appended.</param>
    /// <returns>
    ///   <para>The XML element path that stores the settings key.</para>
    /// </returns>
    /// <exception cref="T:System.ArgumentNullException">
    ///   <para> <paramref name="key" /> is <see langword="null" />.</para>
    /// </exception>
    /// <exception cref="T:System.InvalidOperationException">
    ///   <para> An index value for an indexed key is not provided or cannot be mapped.</para>
    /// </exception>
    /// <exception cref="T:System.ArgumentOutOfRangeException">
    ///   <para> The runtime type of an index value provided for an indexed key is not compatible with the index type declared for the key.</para>
    /// </exception>
    public static bool FillKeyPathComponents(KeyPathComponents keyPathComponents, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices,
      [NotNull] ILogger logger, [CanBeNull] Func<KeyPathComponents, bool> FCallAfterEachIndexedKey = null)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      if (logger == null)
        throw new ArgumentNullException("logger");
      IList<KeyPathComponent> pathcomponents = keyPathComponents.Components;

      // The buffer must arrive empty. Leftover content is logged and cleared so old components
      // never leak into the new path.
      if (pathcomponents.Count != 0)
      {
        logger.LogAssertion(new InvalidOperationException("The key path components are expected to be empty on entry into this function."));
        pathcomponents.Clear();
      }

      // The path always starts with an empty component. The code at line 557 relies on it by
      // requiring at least two components before the entry is appended.
      pathcomponents.Add(new KeyPathComponent());

      SchemaStorageKeyPathComponent[] components = key.CachedPathComponents;
      for (int i = 0; i < components.Length; i++)
      {
	      pathcomponents.Add(components[i].Component);

        SettingsIndexedKey skkeyindexed = components[i].IndexRequired;
        if (skkeyindexed != null)
        {
          object index = keyIndices!=null
            ? CollectionUtil.TryGetValue(keyIndices, skkeyindexed) : null;

	        if(index==null)
            throw new InvalidOperationException(String.Format("An index must be specified for the indexed key {0}.", skkeyindexed.LocalName));
          
          string localNameOrNull = null;
          if (index != Missing.Value)
          {
            if (!skkeyindexed.IndexClrType.Bind().IsInstanceOfType(index))
            {
              var exception = new ArgumentOutOfRangeException("keyIndices", index, "The index value specified for key {0} cannot be used with that key because the runtime types are incompatible.");
              logger.LogOuterDataException(exception);
            }

            localNameOrNull
              = SettingsEntryToSettingsStorageSerialization.SerializeKeyIndexToStorageKey(skkeyindexed, index, logger);
          }

          // A failed serialization, or a Missing.Value index, adds the invalid-key-index marker.
          // This keeps the component count the same for every indexed key.
          pathcomponents.Add(localNameOrNull != null
            ? new KeyPathComponent(localNameOrNull, PathComposition.ValueInLocalNamePrefix)
            : Metadata.AsPathComponent.InvalidKeyIndexComponent);

          if (FCallAfterEachIndexedKey != null)
            try
            {
              // The callback sees the partial path after each indexed key. Returning false stops
              // filling and leaves the path unfinished, while an exception is only logged and
              // filling goes on.
              if (!FCallAfterEachIndexedKey(keyPathComponents))
                return false;
            }
            catch (Exception exception)
            {
              logger.LogAlgorithmError(exception);
            }

        }
      }
      return true;
    }

    public static void AppendEntryKeyPathComponent(KeyPathComponents keyPathComponents, [NotNull] SettingsEntry entry,
      [CanBeNull] object indexToEntry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] ILogger logger)
    {
      IList<KeyPathComponent> pathcomponents = keyPathComponents.Components;
      SettingsKey key = entry.Parent;

      // checking whether path is erroneous
      if (pathcomponents.Count < 2)
      {
        logger.LogAssertion(new InvalidOperationException("There are no key path components of the key when trying to append entry components."));
        pathcomponents.Clear();
      }
      else
      {
        if (Defines.IsModeAssert)
        {
          // verifying path of parent key on compatibility
          KeyPathComponent comp = pathcomponents[pathcomponents.Count - 1];
          // The path may end either with the parent key's name or with its index component, in
          // which case the name comes just before it. Anything else clears the buffer and forces a
          // rebuild.
          if (!comp.Equals(key.LocalName))
          {
            if (comp.GetFirstChar() != PathComposition.ValueInLocalNamePrefix || !pathcomponents[pathcomponents.Count - 2].Equals(key.LocalName))
            {
              var exception = new InvalidOperationException("The last component in the key path does not correspond to the parent key of the entry being appended.");
              logger.LogAssertion(exception);
              pathcomponents.Clear();
            }
          }
        }
      }

      // checking whether the buffer is not set to new one
      if (pathcomponents.Count == 0)
      {
        // filling path for parent key (and key indices, if any)
        // buffer will be refilled with new values
        FillKeyPathComponents(keyPathComponents, key, keyIndices, logger, null);
      }

      // The last cached component of the entry is its own name; the preceding ones belong to its
      // parent key.
      pathcomponents.Add(entry.CachedPathComponents[entry.CachedPathComponents.Length - 1].Component);
      if (entry.IsIndexed)
      {
        // Missing.Value leaves the entry name with no index. A null index is logged and gets the
        // invalid-entry-index marker.
        if (indexToEntry != Missing.Value)
        {
          string localNameOrNull = null;
          if (indexToEntry != null)
            localNameOrNull = SettingsEntryToSettingsStorageSerialization.SerializeEntryIndexToStorageKey((SettingsIndexedEntry)entry, indexToEntry, logger);
          else
          {
            var exception = new InvalidOperationException("Missing an entry index to an indexed entry.");
            logger.LogAssertion(exception);
          }

          pathcomponents.Add(localNameOrNull != null ? new KeyPathComponent(localNameOrNull, PathComposition.ValueInLocalNamePrefix) : Metadata.AsPathComponent.InvalidEntryIndexComponent);
        }
      }
      else
      {
        // A scalar entry never gets an index component. A supplied index is only logged and then
        // ignored.
        if (indexToEntry != null)
        {
          var exception = new InvalidOperationException("There is an entry index provided to a scalar entry.");
          logger.LogAssertion(exception);
        }
      }
    }

    /// <summary>
    /// These names follow the '@' prefix as the last component of a path. The parser relies on them
    /// to tell which instances changed themselves.
    /// </summary>
    public static class Metadata
    {
      public static readonly string KeyDescription = "KeyDescription";
      public static readonly string EntryDescription = "EntryDescription";
      public static readonly string EntryValue = "EntryValue";
      public static readonly string EntryType = "EntryType";
      public static readonly string EntrySerializer = "EntrySerializer";
      public static readonly string EntryIndexType = "EntryIndexType";
      public static readonly string EntryIndexSerializer = "EntryIndexSerializer";
      public static readonly string EntryIndexedValueType = "EntryIndexedValueType";
      public static readonly string EntryIndexedValueSerializer = "EntryIndexedValueSerializer";
      public static readonly string EntryIndex = "EntryIndex";
      public static readonly string EntryIndexedValue = "EntryIndexedValue";
      public static readonly string EntryIndexRemoved = "EntryIndexRemoved";
      public static readonly string KeyIndexDefined = "KeyIndexDefined";
      public static readonly string InvalidKeyIndex = "InvalidKeyIndex";
      public static readonly string InvalidEntryIndex = "InvalidEntryIndex";

      public static class WithMetadataPrefixComposed
      {
        public static readonly string AtKeyDescription = PathComposition.MetadataPrefix + Metadata.KeyDescription;
        public static readonly string AtEntryDescription = PathComposition.MetadataPrefix + Metadata.EntryDescription;
        public static readonly string AtEntryValue = PathComposition.MetadataPrefix + Metadata.EntryValue;
        public static readonly string AtEntryType = PathComposition.MetadataPrefix + Metadata.EntryType;
        public static readonly string AtEntrySerializer = PathComposition.MetadataPrefix + Metadata.EntrySerializer;
        public static readonly string AtEntryIndexType = PathComposition.MetadataPrefix + Metadata.EntryIndexType;
        public static readonly string AtEntryIndexSerializer = PathComposition.MetadataPrefix + Metadata.EntryIndexSerializer;
        public static readonly string AtEntryIndexedValueType = PathComposition.MetadataPrefix + Metadata.EntryIndexedValueType;
        public static readonly string AtEntryIndexedValueSerializer
          = PathComposition.MetadataPrefix + Metadata.EntryIndexedValueSerializer;
        public static readonly string AtEntryIndex = PathComposition.MetadataPrefix + Metadata.EntryIndex;
        public static readonly string AtEntryIndexedValue = PathComposition.MetadataPrefix + Metadata.EntryIndexedValue;
        public static readonly string AtEntryIndexRemoved = PathComposition.MetadataPrefix + Metadata.EntryIndexRemoved;
        public static readonly string AtKeyIndexDefined = PathComposition.MetadataPrefix + Metadata.KeyIndexDefined;
        public static readonly string AtInvalidKeyIndex = PathComposition.MetadataPrefix + Metadata.InvalidKeyIndex;
        public static readonly string AtInvalidEntryIndex = PathComposition.MetadataPrefix + Metadata.InvalidEntryIndex;
      }

      public static class AsPathComponent
      {
        public static readonly KeyPathComponent KeyDescriptionComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtKeyDescription);
        public static readonly KeyPathComponent EntryDescriptionComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryDescription);
        public static readonly KeyPathComponent EntryValueComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryValue);
        public static readonly KeyPathComponent EntryTypeComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryType);
        public static readonly KeyPathComponent EntrySerializerComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntrySerializer);
        public static readonly KeyPathComponent EntryIndexTypeComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndexType);
        public static readonly KeyPathComponent EntryIndexSerializerComponent
          = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndexSerializer);
        public static readonly KeyPathComponent EntryIndexedValueTypeComponent
          = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndexedValueType);
        public static readonly KeyPathComponent EntryIndexedValueSerializerComponent
          = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndexedValueSerializer);
        public static readonly KeyPathComponent EntryIndexComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndex);
        public static readonly KeyPathComponent EntryIndexedValueComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndexedValue);
        public static readonly KeyPathComponent EntryIndexRemovedComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtEntryIndexRemoved);
        public static readonly KeyPathComponent KeyIndexDefinedComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtKeyIndexDefined);
        public static readonly KeyPathComponent InvalidKeyIndexComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtInvalidKeyIndex);
        public static readonly KeyPathComponent InvalidEntryIndexComponent = KeyPathComponent.FromString(WithMetadataPrefixComposed.AtInvalidEntryIndex);
      }
    }

    public static class PathComposition
    {
      public static readonly char KeyPathSeparator = '/';
      public static readonly char MetadataPrefix = '@';
      /// <summary>
      /// Marks a component as holding an index value rather than a key or entry name.
      /// </summary>
      public static readonly char ValueInLocalNamePrefix = '=';
    }
  }
}
