/*
 * Describes concrete occurrences of settings schema items: a key or an entry, optionally with
 * index values for the keys it sits under. Each level checks its own arguments. The typed
 * subclasses store the narrower entry or key type next to the base one.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  public abstract class SettingsSchemaInstance
  {
    /// <summary>
    /// May be null; the constructor stores it without checking.
    /// </summary>
    [CanBeNull]
    public readonly IDictionary<SettingsKey, object> KeyIndices;

    protected SettingsSchemaInstance([CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      KeyIndices = keyIndices;
    }
  }

  public abstract class SettingsSchemaEntryInstance : SettingsSchemaInstance
  {
    [NotNull]
    public readonly SettingsEntry Entry;

    protected SettingsSchemaEntryInstance([NotNull] SettingsEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices) : base(keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      Entry = entry;
    }
  }

  public class SettingsSchemaScalarEntryInstance : SettingsSchemaEntryInstance
  {
    /// <summary>
    /// Declares its own Entry of the scalar type, hiding the base field; both fields are set to the
    /// same object.
    /// </summary>
    public readonly SettingsScalarEntry Entry;

    public SettingsSchemaScalarEntryInstance([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices) : base(entry, keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      Entry = entry;
    }
  }

  public class SettingsSchemaIndexedEntryInstance : SettingsSchemaEntryInstance
  {
    public readonly SettingsIndexedEntry Entry;
    /// <summary>
    /// Which element of the indexed entry this instance stands for; the constructor rejects null.
    /// </summary>
    public readonly object EntryIndex;

    public SettingsSchemaIndexedEntryInstance(
      [NotNull] SettingsIndexedEntry entry, 
      [NotNull] object entryindex, 
      [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      : base(entry, keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (entryindex == null) throw new ArgumentNullException("entryindex");
      Entry = entry;
      EntryIndex = entryindex;
    }
  }

  public class SettingsSchemaKeyInstance : SettingsSchemaInstance
  {
    public readonly SettingsKey Key;

    public SettingsSchemaKeyInstance([NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      : base(keyIndices)
    {
      if (key == null) throw new ArgumentNullException("key");
      Key = key;
      // Indexed keys must use SettingsSchemaIndexedKeyInstance. The check reads the runtime type,
      // so it passes when that subclass calls this base constructor and throws when a plain key
      // instance is created for an indexed key.
      if (key.IsIndexed && !(this is SettingsSchemaIndexedKeyInstance))
      {
        var ex = new InvalidOperationException("Indexed key instances should be created with a separate class.");
        throw ex;
      }
    }
  }

  public class SettingsSchemaIndexedKeyInstance : SettingsSchemaKeyInstance
  {
    /// <summary>
    /// Hides the base Key with the indexed type; both fields hold the same key.
    /// </summary>
    public readonly SettingsIndexedKey Key;

    public SettingsSchemaIndexedKeyInstance([NotNull] SettingsIndexedKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      : base(key, keyIndices)
    {
      if (key == null) throw new ArgumentNullException("key");
      Key = key;
    }
  }
}
