/*
 * Describes what changed in a settings store and the schema nodes those changes refer to.
 * SettingsStoreChangeArgs takes the sorted set of changed storage keys and has them parsed against
 * the schema into a tree of SettingsKeyInstance roots holding SettingsEntryInstance leaves. It
 * then prunes that tree in place, keeping only changed nodes and their ancestors, and gathers the
 * matching schema keys and entries into ChangedKeys and ChangedEntries. SettingsEntry and
 * SettingsIndexedEntry form the schema side: each entry registers itself with its parent key while
 * it is built, and the indexed form adds the serializer kinds and CLR types of its index and
 * value.
 */
namespace JetBrains.Application.Settings
{
  
  public class SettingsStoreChangeArgs
  {
    
    /// <summary>
    /// Filled during pruning. It holds the schema key of every kept node, including ancestors that
    /// are kept only because something below them changed.
    /// </summary>
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly System.Collections.Generic.JetHashSet<SettingsKey> ChangedKeys = new System.Collections.Generic.JetHashSet<SettingsKey>();
    /// <summary>
    /// Filled during pruning with the schema entry of each entry instance whose own flag is set.
    /// Because it is a set, an entry reached through several indexed key instances appears once.
    /// </summary>
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly System.Collections.Generic.JetHashSet<SettingsEntry> ChangedEntries = new System.Collections.Generic.JetHashSet<SettingsEntry>();
    /// <summary>
    /// Roots of the parsed change tree. The constructor removes unchanged roots from this list, so
    /// the list returned by ParseStorageKeys must allow RemoveAt.
    /// </summary>
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly System.Collections.Generic.IList<SettingsStoreChangeArgs.SettingsKeyInstance> RootKeys;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly System.Collections.Generic.JetHashSetSorted<JetBrains.Application.Settings.Storage.KeyPathComponents> ChangedStorageKeys;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly ISettingsSchema Schema;
    
    public SettingsStoreChangeArgs(
              [JetBrains.Annotations.NotNullAttribute()] System.Collections.Generic.JetHashSetSorted<JetBrains.Application.Settings.Storage.KeyPathComponents> changedStorageKeys, 
              [JetBrains.Annotations.NotNullAttribute()] ISettingsSchema schema, 
              [JetBrains.Annotations.NotNullAttribute()] JetBrains.Util.ILogger logger)
    {
      if (null == changedStorageKeys)
      {
        throw new System.ArgumentNullException("changedStorageKeys");
      }
      if (null == schema)
      {
        throw new System.ArgumentNullException("schema");
      }
      if (null == logger)
      {
        throw new System.ArgumentNullException("logger");
      }
      this.ChangedStorageKeys = changedStorageKeys;
      this.Schema = schema;
      // Parsing must run before pruning, because pruning walks and mutates RootKeys. The two sets
      // start empty and are filled only by the call below.
      this.RootKeys = JetBrains.Application.Settings.Store.Implementation.StoreToStorageTranslation.ParseStorageKeys(this.ChangedStorageKeys, this.Schema, logger);
      this.RemoveUnchangedThingsAndCollectLists(logger);
    }
    
    private void RemoveUnchangedThingsAndCollectLists([JetBrains.Annotations.NotNullAttribute()] JetBrains.Util.ILogger logger)
    {
      // Walks backwards so that RemoveAt does not shift indices still to be visited.
      for (int i = (this.RootKeys.Count - 1); i >= 0; i--)
      {
        if (!this.RemoveUnchangedThingsAndCollectLists_Key(this.RootKeys[i], logger))
        {
          this.RootKeys.RemoveAt(i);
        }
      }
    }
    
    /// <summary>
    /// Returns whether this node stays in the tree. A node stays if its own flag is set, or if it
    /// keeps any entry or any child. For example, take root A with child B, where B holds a changed
    /// entry E and an unchanged entry F: F is removed, E is added to ChangedEntries, and both B and
    /// A stay and are added to ChangedKeys.
    /// </summary>
    private bool RemoveUnchangedThingsAndCollectLists_Key(
              [JetBrains.Annotations.NotNullAttribute()] SettingsStoreChangeArgs.SettingsKeyInstance chKey, 
              [JetBrains.Annotations.NotNullAttribute()] JetBrains.Util.ILogger logger)
    {
      if (null == chKey)
      {
        throw new System.ArgumentNullException("chKey");
      }
      try
      {
        bool isChanged = chKey.IsChangedItself;
        for (int i = (chKey.Entries.Count - 1); i >= 0; i--)
        {
          if (chKey.Entries[i].IsChangedItself)
          {
            this.ChangedEntries.Add(chKey.Entries[i].SettingsEntry);
            isChanged = true;
          }
          else
          {
            chKey.Entries.RemoveAt(i);
          }
        }
        for (int k = (chKey.Children.Count - 1); k >= 0; k--)
        {
          // Children are pruned depth-first, so their keys enter ChangedKeys before this key does.
          if (this.RemoveUnchangedThingsAndCollectLists_Key(chKey.Children[k], logger))
          {
            isChanged = true;
          }
          else
          {
            chKey.Children.RemoveAt(k);
          }
        }
        if (isChanged)
        {
          this.ChangedKeys.Add(chKey.SettingsKey);
        }
        return isChanged;
      }
      catch (System.Exception e)
      {
        // On failure the error is logged and the node is kept, possibly partly pruned. Because the
        // add to ChangedKeys comes last, the key may then be missing from that set.
        JetBrains.Util.ILoggerEx.LogAlgorithmError(logger, e, null);
        return true;
      }
    }
    
    /// <summary>
    /// One entry as addressed by a change, holding its serialized index if the entry is indexed.
    /// </summary>
    public class SettingsEntryInstance
    {
      
      public readonly JetBrains.Application.Settings.SettingsEntry SettingsEntry;
      [JetBrains.Annotations.CanBeNullAttribute()]
      public readonly string IndexSerialized;
      /// <summary>
      /// Set while the tree is parsed. Pruning keeps only instances where this is true.
      /// </summary>
      public bool IsChangedItself;
      private readonly string myLocalNameAndIndex;
      private readonly JetBrains.Util.ILogger myLogger;
      /// <summary>
      /// Exposes the private combined name through one shared delegate instance.
      /// </summary>
      public static readonly System.Func<SettingsStoreChangeArgs.SettingsEntryInstance, string> FGetLocalNameAndIndex = (e) => e.myLocalNameAndIndex;
      
      /// <summary>
      /// Unlike SettingsKeyInstance, this constructor does not check that the index is present
      /// exactly when the entry is indexed.
      /// </summary>
      public SettingsEntryInstance([JetBrains.Annotations.NotNullAttribute()] JetBrains.Application.Settings.SettingsEntry schemaentry, [JetBrains.Annotations.CanBeNullAttribute()] string indexSerialized, [JetBrains.Annotations.NotNullAttribute()] JetBrains.Util.ILogger logger)
      {
        if (null == schemaentry)
        {
          throw new System.ArgumentNullException("schemaentry");
        }
        if (null == logger)
        {
          throw new System.ArgumentNullException("logger");
        }
        this.SettingsEntry = schemaentry;
        this.IndexSerialized = indexSerialized;
        this.myLogger = logger;
        this.myLocalNameAndIndex = SettingsKeyInstance.CombineLocalNameAndIndex(schemaentry.LocalName, indexSerialized);
      }
      
      [JetBrains.Annotations.CanBeNullAttribute()]
      public object TryGetIndexValue()
      {
        if (null == this.IndexSerialized)
        {
          return null;
        }
        SettingsIndexedEntry key = ((SettingsIndexedEntry) (this.SettingsEntry));
        return JetBrains.Application.Settings.Store.Implementation.SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToEntryIndex(key, this.IndexSerialized, this.myLogger);
      }
      
      [JetBrains.Annotations.NotNullAttribute()]
      public object GetIndexValue()
      {
        if (null == this.IndexSerialized)
        {
          if (!this.SettingsEntry.IsIndexed)
          {
            throw new System.InvalidOperationException("This entry instance does not have an index because it is not an indexed entry.");
          }
          throw new System.InvalidOperationException("This entry instance does not have an index because it was corrupted upon reading, even though the entry is indexed.");
        }
        object index = JetBrains.Application.Settings.Store.Implementation.SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToEntryIndex(((SettingsIndexedEntry) (this.SettingsEntry)), this.IndexSerialized, this.myLogger);
        if (null == index)
        {
          throw new System.InvalidOperationException("This entry instance index could not be deserialized.");
        }
        return index;
      }
      
      public override string ToString()
      {
        // Shows the local name, followed by "=" and the index only when there is one, for example
        // "SettingsEntryInstance(Name=idx)".
        return string.Format("SettingsEntryInstance({0}{1}{2})", this.SettingsEntry.LocalName, ((string) ((null != this.IndexSerialized ? "=" : ""))), ((string) ((this.IndexSerialized ?? ""))));
      }
    }
    
    /// <summary>
    /// One key as addressed by a change. It holds its changed child keys and entries, which the
    /// outer class prunes.
    /// </summary>
    public class SettingsKeyInstance
    {
      
      [JetBrains.Annotations.NotNullAttribute()]
      public readonly System.Collections.Generic.IList<SettingsKeyInstance> Children = new System.Collections.Generic.List<SettingsStoreChangeArgs.SettingsKeyInstance>();
      public readonly System.Collections.Generic.IList<SettingsEntryInstance> Entries = new System.Collections.Generic.List<SettingsStoreChangeArgs.SettingsEntryInstance>();
      [JetBrains.Annotations.NotNullAttribute()]
      public readonly SettingsKey SettingsKey;
      public bool IsChangedItself;
      [JetBrains.Annotations.CanBeNullAttribute()]
      public readonly string IndexSerialized;
      private readonly string myLocalNameAndIndex;
      private readonly JetBrains.Util.ILogger myLogger;
      public static readonly System.Func<SettingsStoreChangeArgs.SettingsKeyInstance, string> FGetLocalNameAndIndex = (k) => k.myLocalNameAndIndex;
      
      public SettingsKeyInstance([JetBrains.Annotations.NotNullAttribute()] SettingsKey schemakey, [JetBrains.Annotations.CanBeNullAttribute()] string indexSerialized, [JetBrains.Annotations.NotNullAttribute()] JetBrains.Util.ILogger logger)
      {
        if (null == schemakey)
        {
          throw new System.ArgumentNullException("schemakey");
        }
        if (null == logger)
        {
          throw new System.ArgumentNullException("logger");
        }
        // Enforces that the serialized index is non-null exactly when the schema key is indexed,
        // so TryGetIndexValue can cast safely.
        if (schemakey.IsIndexed != !(null == indexSerialized))
        {
          System.Exception exception = new System.InvalidOperationException(string.Format("Index must be defined iff the key is indexed."));
          throw exception;
        }
        this.SettingsKey = schemakey;
        this.IndexSerialized = indexSerialized;
        this.myLogger = logger;
        this.myLocalNameAndIndex = CombineLocalNameAndIndex(schemakey.LocalName, indexSerialized);
      }
      
      [JetBrains.Annotations.NotNullAttribute()]
      public static string CombineLocalNameAndIndex([JetBrains.Annotations.NotNullAttribute()] string localname, [JetBrains.Annotations.CanBeNullAttribute()] string indexSerialized)
      {
        if (null == indexSerialized)
        {
          return localname;
        }
        return (string.Concat(localname, JetBrains.Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator, JetBrains.Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.ValueInLocalNamePrefix, indexSerialized));
      }
      
      [JetBrains.Annotations.CanBeNullAttribute()]
      public object TryGetIndexValue()
      {
        if (null == this.IndexSerialized)
        {
          return null;
        }
        SettingsIndexedKey key = ((SettingsIndexedKey) (this.SettingsKey));
        return JetBrains.Application.Settings.Store.Implementation.SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToKeyIndex(key, this.IndexSerialized, this.myLogger);
      }
      
      public override string ToString()
      {
        return string.Format("SettingsKeyInstance({0}{1}{2})", this.SettingsKey.LocalName, ((string) ((null != this.IndexSerialized ? "=" : ""))), ((string) ((this.IndexSerialized ?? ""))));
      }
    }
  }
}

namespace JetBrains.Application.Settings
{
  
  public class SettingsEntry
  {
    
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly string LocalName;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly string SettingsKeyClassMemberName;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly string Description;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly JetBrains.Application.Parts.PartCatalogueType SettingsKeyClassMemberClrType;
    /// <summary>
    /// Not set by these constructors.
    /// </summary>
    internal SchemaStorageKeyPathComponent[] CachedPathComponents;
    
    public virtual bool IsIndexed
    {
      get
      {
        return false;
      }
    }

    [JetBrains.Annotations.NotNullAttribute()]
    public SettingsKey Parent { get; private set; }
    
    protected SettingsEntry([JetBrains.Annotations.NotNullAttribute()] string localName, 
                [JetBrains.Annotations.NotNullAttribute()] SettingsKey parent, 
                [JetBrains.Annotations.NotNullAttribute()] string description, 
                [JetBrains.Annotations.NotNullAttribute()] JetBrains.Application.Parts.PartCatalogueType typeEntryMember, 
                [JetBrains.Annotations.NotNullAttribute()] string sSettingsKeyClassMemberName)
    {
      if (null == localName)
      {
        throw new System.ArgumentNullException("localName");
      }
      if (null == parent)
      {
        throw new System.ArgumentNullException("parent");
      }
      if (null == sSettingsKeyClassMemberName)
      {
        throw new System.ArgumentNullException("sSettingsKeyClassMemberName");
      }
      if (typeEntryMember == null)
      {
        throw new System.ArgumentNullException("typeEntryMember");
      }
      // A null or empty description is rejected, and both cases throw ArgumentNullException.
      if (JetBrains.Util.StringUtil.IsEmpty(description))
      {
        throw new System.ArgumentNullException("description");
      }
      // The local name is validated before any field is assigned.
      Storage.SettingsStorageHelpers.AssertValidLocalName(localName);
      this.LocalName = localName;
      this.Parent = parent;
      this.Description = description;
      this.SettingsKeyClassMemberClrType = typeEntryMember;
      this.SettingsKeyClassMemberName = sSettingsKeyClassMemberName;
      // This runs at the end of the base constructor. For a SettingsIndexedEntry, the parent
      // therefore receives the entry before the derived constructor checks and sets its index
      // fields.
      parent.AddEntry(this);
    }
    
    public override string ToString()
    {
      // Produces the runtime type name followed by parent and local name, for example
      // "SettingsIndexedEntry(ParentKey/Name)".
      return string.Format("{2}({0}/{1})", this.Parent.LocalName, this.LocalName, this.GetType().Name);
    }
  }
  
  /// <summary>
  /// Entry whose values are looked up by an index. It adds the serializer kind, storage type and
  /// CLR type for both the index and the stored value.
  /// </summary>
  public class SettingsIndexedEntry : SettingsEntry
  {
    
    public readonly SettingsStoreSerializerType IndexSerializer;
    public readonly SettingsStoreSerializerType IndexedValueSerializer;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly JetBrains.Application.Parts.PartCatalogueType IndexClrType;
    [JetBrains.Annotations.NotNullAttribute()]
    public readonly JetBrains.Application.Parts.PartCatalogueType IndexedValueClrType;
    public readonly Storage.SettingsStorageHelpers.StorageValueTypeId SettingsStorageIndexedValueType;
    public readonly Storage.SettingsStorageHelpers.StorageValueTypeId SettingsStorageIndexType;
    
    public override bool IsIndexed
    {
      get
      {
        return true;
      }
    }
    
    internal SettingsIndexedEntry([JetBrains.Annotations.NotNullAttribute()] string localName, 
                [JetBrains.Annotations.NotNullAttribute()] SettingsKey parent, 
                [JetBrains.Annotations.NotNullAttribute()] string description, 
                [JetBrains.Annotations.NotNullAttribute()] JetBrains.Application.Parts.PartCatalogueType typeEntryMember, 
                [JetBrains.Annotations.NotNullAttribute()] string sSettingsKeyClassMemberName, SettingsStoreSerializerType serializerIndex, 
                SettingsStoreSerializerType serializerIndexedValue, 
                Storage.SettingsStorageHelpers.StorageValueTypeId typeSettingsStorageIndex, 
                Storage.SettingsStorageHelpers.StorageValueTypeId typeSettingsStorageIndexedValue, [JetBrains.Annotations.NotNullAttribute()] JetBrains.Application.Parts.PartCatalogueType typeIndex, [JetBrains.Annotations.NotNullAttribute()] JetBrains.Application.Parts.PartCatalogueType typeIndexedValue)
      : base(localName, parent, description, typeEntryMember, sSettingsKeyClassMemberName)
    {
      if (typeIndex == null)
      {
        throw new System.ArgumentNullException("typeIndex");
      }
      if (typeIndexedValue == null)
      {
        throw new System.ArgumentNullException("typeIndexedValue");
      }
      // Both serializer kinds must already be resolved to concrete types, because Auto is rejected
      // here for the index and for the value.
      if (serializerIndex == SettingsStoreSerializerType.Auto)
      {
        throw new System.ArgumentOutOfRangeException("serializerIndex", serializerIndex, "The Auto key serializer type is not valid here. It must be resolved into the actual serializer type.");
      }
      if (serializerIndexedValue == SettingsStoreSerializerType.Auto)
      {
        throw new System.ArgumentOutOfRangeException("serializerIndexedValue", serializerIndexedValue, "The Auto value serializer type is not valid here. It must be resolved into the actual serializer type.");
      }
      this.IndexSerializer = serializerIndex;
      this.IndexedValueSerializer = serializerIndexedValue;
      this.SettingsStorageIndexedValueType = typeSettingsStorageIndexedValue;
      this.SettingsStorageIndexType = typeSettingsStorageIndex;
      this.IndexClrType = typeIndex;
      this.IndexedValueClrType = typeIndexedValue;
    }
  }
}
