using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Markup;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.Metadata.Reader.API;
using JetBrains.Reflection;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <since 8.0 />
  public static class SettingsEntryToSettingsStorageSerialization
  {
    /// <summary>
    /// Converts settings store entry value in its storage format back to the settings store format.
    /// </summary>
    /// <param name="entry">The type of the value’s target entry.</param>
    /// <param name="valueInStorage">The target entry value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns>The entry's default value if deserialization from storage has failed.</returns>
    /// <since 8.0 />
    [CanBeNull]
    public static object DeserializeStorageValueToEntryValue(
      [NotNull] SettingsScalarEntry entry,
      [NotNull] object valueInStorage, ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      try
      {
        if (valueInStorage == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueInStorage"),
            new AssertionExorigin());
          return entry.GetDefaultValueInEntryMemberType();
        }
        return CoreStorageSerialization.DeserializeStorageValue(entry.ValueSerializer, valueInStorage,
                                                                entry.ValueClrType.Bind(), logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} value could not be deserialized.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return entry.GetDefaultValueInEntryMemberType();
      }
    }

    /// <summary>
    /// Converts settings store entry value in its storage format back to the settings store format.
    /// </summary>
    /// <param name="entry">The type of the value’s target index table.</param>
    /// <param name="valueInStorage">The target indexed value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns><c>NULL</c> value if deserialization from storage has failed.</returns>
    /// <since 8.0 />
    [CanBeNull]
    public static object DeserializeStorageValueToEntryValue(
      [NotNull] SettingsIndexedEntry entry,
      [NotNull] object valueInStorage, [NotNull] ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (valueInStorage == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueInStorage"),
            new AssertionExorigin());
          return null;
        }

        return CoreStorageSerialization.DeserializeStorageValue(entry.IndexedValueSerializer, valueInStorage,
                                                                entry.IndexedValueClrType.Bind(), logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} indexed value could not be deserialized.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return null;
      }
    }

    /// <summary>
    /// Converts settings store entry value in its store format to the settings storage format.
    /// </summary>
    /// <param name="entry">The type of the value’s target entry.</param>
    /// <param name="valueInEntry">The target entry value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns><c>NULL</c> value only if serialization to storage has failed.</returns>
    /// <exception cref="ArgumentNullException">The entry or the logger was null.</exception>
    /// <since 8.0 />
    [CanBeNull]
    public static object SerializeEntryValueToStorageValue(
      [NotNull] SettingsScalarEntry entry, [NotNull] object valueInEntry, [NotNull] ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (valueInEntry == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueInEntry", "Entry value for serialization must not be NULL."),
            new AssertionExorigin());
          return null;
        }

        return CoreStorageSerialization.SerializeStorageValue(entry.ValueSerializer,
                                                              valueInEntry,
                                                              SettingsStorageHelpers.MapTypeIds.GetRightByLeft(
                                                                entry.SettingsStorageEntryType),
                                                              logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} value could not be serialized.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return null;
      }
    }

    /// <summary>
    /// Converts settings store mapping valus in its store format to the settings storage format.
    /// </summary>
    /// <param name="entry">The type of the value’s target index table.</param>
    /// <param name="valueInEntry">The target indexed value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <exception cref="ArgumentNullException">The entry or the logger was null.</exception>
    /// <since 8.0 />
    [NotNull]
    public static object SerializeEntryValueToStorageValue(
      [NotNull] SettingsIndexedEntry entry, [NotNull] object valueInEntry, [NotNull] ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (valueInEntry == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueInEntry", "Entry value for serialization must not be NULL."),
            new AssertionExorigin());
          return SettingsStorageHelpers.GetStorageDefaultValue(entry.SettingsStorageIndexedValueType);
        }

        return CoreStorageSerialization.SerializeStorageValue(entry.IndexedValueSerializer, valueInEntry,
                                                              SettingsStorageHelpers.MapTypeIds.GetRightByLeft(
                                                                entry.SettingsStorageIndexedValueType),
                                                              logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} mapping value could not be serialized.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());

        return SettingsStorageHelpers.GetStorageDefaultValue(entry.SettingsStorageIndexedValueType);
      }
    }

    /// <summary>
    /// Converts a settings store mapping entry key (the mapped key) in its store format to the settings storage format
    /// in a form of a fitting storage value (<c>int</c>, <c>string</c> etc.; not an encoded string).
    /// </summary>
    /// <param name="entry">The type of the mapping key’s the value’s target indexed table.</param>
    /// <param name="valueIndexAtRuntime">The target indexed value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <exception cref="ArgumentNullException">The entry or the logger was null.</exception>
    /// <since 8.0 />
    [NotNull]
    public static object SerializeEntryIndexToStorageValue(
      [NotNull] SettingsIndexedEntry entry, [NotNull] object valueIndexAtRuntime, [NotNull] ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (valueIndexAtRuntime == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueIndexAtRuntime", "Entry value for serialization must not be NULL."),
            new AssertionExorigin());
          return "";
        }

        return CoreStorageSerialization.SerializeStorageValue(entry.IndexSerializer, valueIndexAtRuntime,
                                                              SettingsStorageHelpers.MapTypeIds.GetRightByLeft(
                                                                entry.SettingsStorageIndexType),
                                                              logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} mapping key could not be serialized as a settings storage value.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return "";
      }
    }

    /// <summary>
    /// Converts a settings store mapping entry key (the mapped key) in its storage shape back to the settings storage format.
    /// </summary>
    /// <param name="entry">The type of the value’s target indexed table.</param>
    /// <param name="subkey">The encoded subkey identifier.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns>The index for mapping identification constructed from given subkey encoded value; or <c>NULL</c> value if it has failed.</returns>
    /// <exception cref="ArgumentNullException">The entry or the logger was null.</exception>
    /// <since 8.0 />
    [CanBeNull]
    public static object DeserializeStorageKeyToEntryIndex(
      [NotNull] SettingsIndexedEntry entry, [NotNull] string subkey, [NotNull] ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (subkey == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("subkey"),
            new AssertionExorigin());
          return null;
        }

        return CoreStorageSerialization.DeserializeStorageKey(entry.IndexSerializer, subkey,
                                                              entry.IndexClrType.Bind(), logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} index could not be deserialized.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return null;
      }
    }

    /// <summary>
    /// Converts a settings store mapping entry key index in its storage shape back to the settings storage format.
    /// </summary>
    /// <param name="key">The type of the value’s target indexed table.</param>
    /// <param name="subkey">The encoded subkey identifier.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns>The index for mapping identification constructed from given subkey encoded value; or <c>NULL</c> value if it has failed.</returns>
    /// <exception cref="ArgumentNullException">The key or the logger was null.</exception>
    /// <since 8.0 />
    [CanBeNull]
    public static object DeserializeStorageKeyToKeyIndex(
      [NotNull] SettingsIndexedKey key, [NotNull] string subkey, [NotNull] ILogger logger)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (subkey == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("subkey"),
            new AssertionExorigin());
          return null;
        }

        return CoreStorageSerialization.DeserializeStorageKey(key.IndexSerializer, subkey, key.IndexClrType.Bind(),
                                                              logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Key {0} index could not be deserialized.",
            key.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return null;
      }
    }

    /// <summary>
    /// Converts a settings store mapping entry key (the mapped key) in its store format to the settings storage format.
    /// The value is encoded to fit the storage subkey convention; the value can be just converted to a string by a
    /// custom serialization schema, or can have special characters escaped, having the value considered a "raw" string.    
    /// </summary>
    /// <param name="entry">The type of the mapping key’s the value’s target indexed table.</param>
    /// <param name="valueOfIndex">The target indexed value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns><c>NULL</c> value only if serialization to storage has failed.</returns>
    /// <exception cref="ArgumentNullException">The entry or the logger was null.</exception>
    /// <since 8.0 />
    [CanBeNull]
    public static string SerializeEntryIndexToStorageKey(
      [NotNull] SettingsIndexedEntry entry, [NotNull] object valueOfIndex, [NotNull] ILogger logger)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (valueOfIndex == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueOfIndex", "Entry index for serialization must not be NULL."),
            new AssertionExorigin());
          return null;
        }

        return CoreStorageSerialization.SerializeStorageKey(entry.IndexSerializer, valueOfIndex, logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Entry {0}.{1} index could not be serialized.",
            entry.Parent.LocalName,
            entry.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return null;
      }
    }

    /// <summary>
    /// Converts a settings store mapping entry key (the mapped key) in its store format to the settings storage format.
    /// The value is encoded to fit the storage subkey convention; the value can be just converted to a string by a
    /// custom serialization schema, or can have special characters escaped, having the value considered a "raw" string.    
    /// </summary>
    /// <param name="key">The type of the mapping key’s the value’s target indexed table.</param>
    /// <param name="valueOfIndex">The target indexed value in its storage shape.</param>
    /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
    /// <returns><c>NULL</c> value only if serialization to storage has failed.</returns>
    /// <exception cref="ArgumentNullException">The key or the logger was null.</exception>
    /// <since 8.0 />
    [CanBeNull]
    public static string SerializeKeyIndexToStorageKey([NotNull] SettingsIndexedKey key, [NotNull] object valueOfIndex,
                                                       [NotNull] ILogger logger)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (logger == null) throw new ArgumentNullException("logger");
      try
      {
        if (valueOfIndex == null)
        {
          logger.LogOrThrowException(
            new ArgumentNullException("valueOfIndex", "Key index for serialization must not be NULL."),
            new AssertionExorigin());
          return null;
        }

        return CoreStorageSerialization.SerializeStorageKey(key.IndexSerializer, valueOfIndex, logger);
      }
      catch (Exception ex)
      {
        var errorInConfigEx = new InvalidOperationException(
          string.Format(
            "Key {0} index could not be serialized.",
            key.LocalName),
          ex);
        logger.LogOrThrowException(errorInConfigEx,
                                   new OuterWorldExorigin());
        return null;
      }
    }

    /// <summary>
    /// Serialization methods where a value’s clr type is known before serialization.
    /// </summary>
    /// <since 8.0 />
    public static class CoreStorageSerialization
    {
      /// <summary>
      /// Converts settings store entry value in its storage format back to the settings store format.
      /// </summary>
      /// <param name="serializerType">Specified serialization type; <see cref="SettingsStoreSerializerType.Auto"/> is not accepted.</param>
      /// <param name="valueSerialized">The target entry value in its storage format.</param>
      /// <param name="typeDeserialized">The type of the value’s target entry.</param>
      /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
      /// <returns>Value deserialized to given type (<paramref name="typeDeserialized"/>).</returns>
      /// <exception cref="ArgumentOutOfRangeException">The <see cref="SettingsStoreSerializerType"/> option was wrong.</exception>
      /// <exception cref="InvalidOperationException">The serialized value does not match the expected entry type.</exception>
      /// <since 8.0 />
      [CanBeNull]
      public static object DeserializeStorageValue(
        SettingsStoreSerializerType serializerType,
        [NotNull] object valueSerialized,
        [NotNull] Type typeDeserialized, ILogger logger)
      {
        if (valueSerialized == null) throw new ArgumentNullException("valueSerialized");
        if (typeDeserialized == null) throw new ArgumentNullException("typeDeserialized");

        try
        {
          object returnValue;

          switch (serializerType)
          {
            case SettingsStoreSerializerType.Auto:
              throw new ArgumentOutOfRangeException("serializerType", serializerType,
                                                    "The serializer must be defined. “Auto” is not a valid choice at this point.");

            case SettingsStoreSerializerType.Primitive:
              returnValue = Convert.ChangeType(valueSerialized, typeDeserialized, CultureInfo.InvariantCulture);

              break;

            case SettingsStoreSerializerType.TypeConverterToInvariantString:
              {
                string valueSerializedString = valueSerialized as string;
                if (valueSerializedString == null)
                {
                  throw new ArgumentOutOfRangeException("valueSerialized", valueSerialized,
                    string.Format(
                      "Deserializing an object with {0} serializer requires a string value and not {1}.",
                      serializerType,
                      valueSerialized.GetType().Name));
                }

                returnValue = valueSerializedString.ParseInvariantString(typeDeserialized, logger);
              }
              break;

            case SettingsStoreSerializerType.XmlSerializer:
              {
                string valueSerializedString = valueSerialized as string;
                if (valueSerializedString == null)
                {
                  throw new ArgumentOutOfRangeException("valueSerialized", valueSerialized,
                    string.Format(
                      "Deserializing an object with {0} serializer requires a string value and not {1}.",
                      serializerType,
                      valueSerialized.GetType().Name));
                }

                returnValue = new XmlSerializer(typeDeserialized).Deserialize(new StringReader(valueSerializedString));
              }
              break;

            case SettingsStoreSerializerType.XamlSerializer:
              {
                string valueSerializedString = valueSerialized as string;
                if (valueSerializedString == null)
                {
                  throw new ArgumentOutOfRangeException("valueSerialized", valueSerialized,
                    string.Format(
                      "Deserializing an object with {0} serializer requires a string value and not {1}.",
                      serializerType,
                      valueSerialized.GetType().Name));
                }

                returnValue = XamlReader.Parse(valueSerializedString);
              }
              break;

            case SettingsStoreSerializerType.BinaryFormatter:
              {
                byte[] valueSerializedByteArray = valueSerialized as byte[];
                if (valueSerializedByteArray == null)
                {
                  throw new ArgumentOutOfRangeException("valueSerialized", valueSerialized,
                    string.Format(
                      "Deserializing an object with {0} serializer requires a BLOB byte array value and not {1}.",
                      serializerType,
                      valueSerialized.GetType().Name));
                }

                returnValue =
                  new BinaryFormatter().Deserialize(
                    new MemoryStream(valueSerializedByteArray));
              }
              break;
            default:
              throw new ArgumentOutOfRangeException("serializerType", serializerType, "Unexpected value serializer type.");
          }

          if (returnValue != null && !typeDeserialized.IsInstanceOfType(returnValue))
          {
            throw new InvalidOperationException(
              string.Format("Could not deserialize the value into type {0} because the actual result was of type {1}.",
                            typeDeserialized.Name,
                            returnValue.GetType().Name));
          }
          return returnValue;
        }
        catch (Exception)
        {
          throw;
        }
      }

      /// <summary>
      /// Converts settings store entry value in its store format to the settings storage format.
      /// </summary>
      /// <param name="serializerType">Specified serialization type; <see cref="SettingsStoreSerializerType.Auto"/> is not accepted.</param>
      /// <param name="valueDeserialized">The target entry value in its store format.</param>
      /// <param name="typeSerialized">The type of the value’s target entry.</param>
      /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
      /// <returns>Value serialized to given type (<paramref name="typeSerialized"/>).</returns>
      /// <exception cref="ArgumentOutOfRangeException">The <see cref="SettingsStoreSerializerType"/> option was wrong.</exception>
      /// <exception cref="InvalidOperationException">The serialized value does not match the expected entry type.</exception>
      /// <since 8.0 />
      [NotNull]
      public static object SerializeStorageValue(
        SettingsStoreSerializerType serializerType,
        [NotNull] object valueDeserialized,
        [NotNull] Type typeSerialized,
        [NotNull] ILogger logger)
      {
        if (valueDeserialized == null) throw new ArgumentNullException("valueDeserialized");
        if (typeSerialized == null) throw new ArgumentNullException("typeSerialized");
        if (logger == null) throw new ArgumentNullException("logger");

        try
        {
          object returnValue;

          switch (serializerType)
          {
            case SettingsStoreSerializerType.Auto:
              throw new ArgumentOutOfRangeException("serializerType", serializerType,
                                                    "The serializer must be defined. “Auto” is not a valid choice at this point.");

            case SettingsStoreSerializerType.Primitive:
              returnValue = Convert.ChangeType(valueDeserialized, typeSerialized, CultureInfo.InvariantCulture);

              break;

            case SettingsStoreSerializerType.TypeConverterToInvariantString:
              if (typeSerialized != typeof(string))
              {
                throw new ArgumentOutOfRangeException("typeSerialized", typeSerialized,
                  string.Format(
                    "Serializing an object with {0} serializer results in a string value and not {1}.",
                    serializerType,
                    typeSerialized.Name));
              }

              returnValue = valueDeserialized.ToInvariantString(logger);

              break;

            case SettingsStoreSerializerType.XmlSerializer:
              if (typeSerialized != typeof(string))
              {
                throw new ArgumentOutOfRangeException("typeSerialized", typeSerialized,
                  string.Format("Serializing an object with {0} serializer results in a string value and not {1}.",
                    serializerType,
                    typeSerialized.Name));
              }

              var xmlSerializationWriter = new StringWriter();
              new XmlSerializer(valueDeserialized.GetType()).Serialize(xmlSerializationWriter, valueDeserialized);
              returnValue = xmlSerializationWriter.ToString();

              break;

            case SettingsStoreSerializerType.XamlSerializer:
              if (typeSerialized != typeof(string))
              {
                throw new ArgumentOutOfRangeException("typeSerialized", typeSerialized,
                  string.Format(
                    "Serializing an object with {0} serializer results in a string value and not {1}.",
                    serializerType,
                    typeSerialized.Name));
              }

              returnValue = XamlWriter.Save(valueDeserialized);
              break;

            case SettingsStoreSerializerType.BinaryFormatter:
              if (typeSerialized != typeof(byte[]))
              {
                throw new ArgumentOutOfRangeException("typeSerialized", typeSerialized,
                  string.Format(
                    "Serializing an object with {0} serializer results in a BLOB byte array value and not {1}.",
                    serializerType,
                    typeSerialized.Name));
              }

              var binarySerializationWriter = new MemoryStream();
              new BinaryFormatter().Serialize(binarySerializationWriter, valueDeserialized);
              returnValue = binarySerializationWriter.GetBuffer();
              break;
            default:
              throw new ArgumentOutOfRangeException("serializerType", serializerType, "Unexpected value serializer type.");
          }

          if (returnValue != null && returnValue.GetType() != typeSerialized)
          {
            throw new InvalidOperationException(
              string.Format("Could not serialize the value into type {0} because the actual result was of type {1}.",
                            typeSerialized.Name,
                            returnValue.GetType().Name));
          }
          return returnValue;
        }
        catch (Exception)
        {
          throw;
        }                
      }

      /// <summary>
      /// Converts settings store mapping entry key (the mapping key) in its storage format back to the settings storage format.
      /// The value is decoded from the storage subkey convention; the value can be just decoded from a string by a
      /// custom serialization schema, or can have special characters unescaped, having the value considered a "raw" string.  
      /// </summary>
      /// <param name="serializerType">Specified serialization type; <see cref="SettingsStoreSerializerType.Auto"/> is not accepted.</param>
      /// <param name="valueSerialized">The target entry value in its storage format.</param>
      /// <param name="typeDeserialized">The type of the value’s target index table.</param>
      /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
      /// <returns>The deserialized value.</returns>
      /// <exception cref="ArgumentOutOfRangeException">The <see cref="SettingsStoreSerializerType"/> option was wrong.</exception>
      /// <exception cref="InvalidOperationException">The serialized value does not match the expected entry type.</exception>
      /// <since 8.0 />
      [CanBeNull]
      public static object DeserializeStorageKey(
        SettingsStoreSerializerType serializerType,
        [NotNull]string valueSerialized,
        [NotNull] Type typeDeserialized, [NotNull] ILogger logger)
      {
        if (valueSerialized == null) throw new ArgumentNullException("valueSerialized");
        if (typeDeserialized == null) throw new ArgumentNullException("typeDeserialized");

        try
        {
          object returnValue;

          switch (serializerType)
          {
            case SettingsStoreSerializerType.Auto:
              throw new ArgumentOutOfRangeException("serializerType", serializerType,
                                                    "The serializer must be defined. “Auto” is not a valid choice at this point.");

            case SettingsStoreSerializerType.Primitive:
              SettingsStorageHelpers.StorageValueTypeId primitiveType =
                SettingsStorageHelpers.MapPrimitiveTypesToStorageTypesWithCoersion.GetValue(typeDeserialized,
                                                                                            string.Format("{0} cannot be treated as a primitive type.",
                                                                                                          typeDeserialized.FullName));

              switch (primitiveType)
              {
                case SettingsStorageHelpers.StorageValueTypeId.Boolean:
                  returnValue = Convert.ChangeType(valueSerialized, TypeOf.Boolean);
                  if (typeDeserialized != TypeOf.Boolean)
                  {
                    // coercion
                    returnValue = Convert.ChangeType(returnValue, typeDeserialized);
                  }

                  break;

                case SettingsStorageHelpers.StorageValueTypeId.Integer:
                  ulong rvInt = ulong.Parse(valueSerialized, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                  if (typeDeserialized == TypeOf.UInt64)
                  {
                    returnValue = rvInt;
                  }
                  else if (typeDeserialized == TypeOf.Int32)
                  {
                    returnValue = (int)rvInt;
                  }
                  else
                  {
                    // coercion
                    returnValue = Convert.ChangeType(rvInt, typeDeserialized);
                  }
                  break;

                case SettingsStorageHelpers.StorageValueTypeId.Floating:
                  ulong rvFloatingCast = ulong.Parse(valueSerialized, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                  double rvFloating = BitConverter.Int64BitsToDouble((long)rvFloatingCast);
                  if (typeDeserialized == TypeOf.Double)
                  {
                    returnValue = rvFloating;
                  }
                  else
                  {
                    // coercion
                    returnValue = Convert.ChangeType(rvFloating, typeDeserialized);
                  }
                  break;

                case SettingsStorageHelpers.StorageValueTypeId.String:
                  returnValue = StringToLocalNameSerializer.Deserialize(valueSerialized);
                  break;

                case SettingsStorageHelpers.StorageValueTypeId.Blob:
                  throw new InvalidOperationException(
                    string.Format("Blob is not a type suitable for primitive-type serializer."));

                default:
                  throw new InvalidOperationException("Unknown storage type ID.");
              }

              break;

            case SettingsStoreSerializerType.TypeConverterToInvariantString:
              returnValue =
                StringToLocalNameSerializer.Deserialize(valueSerialized).ParseInvariantString(typeDeserialized,
                                                                                              logger);

              break;

            case SettingsStoreSerializerType.XmlSerializer:
              returnValue =
                new XmlSerializer(typeDeserialized).Deserialize(
                  new StringReader(StringToLocalNameSerializer.Deserialize(valueSerialized)));

              break;

            case SettingsStoreSerializerType.XamlSerializer:
              returnValue =
                XamlReader.Parse(StringToLocalNameSerializer.Deserialize(valueSerialized));
              break;

            case SettingsStoreSerializerType.BinaryFormatter:
              returnValue =
                new BinaryFormatter().Deserialize(
                  new MemoryStream(valueSerialized.FromHexString()));
              break;
            default:
              throw new ArgumentOutOfRangeException("serializerType", serializerType, "Unexpected value serializer type.");
          }

          if (returnValue != null && !typeDeserialized.IsInstanceOfType(returnValue))
          {
            throw new InvalidOperationException(
              string.Format("Could not deserialize the value into type {0} because the actual result was of type {1}.",
                            typeDeserialized.Name,
                            returnValue.GetType().Name));
          }
          return returnValue;
        }
        catch (Exception)
        {
          throw;
        }                        
      }

      /// <summary>
      /// Converts settings store mapping entry key (the mapping key) in its store format back to the settings storage format.
      /// The value is encoded to fit the storage subkey convention; the value can be just converted to a string by a
      /// custom serialization schema, or can have special characters escaped, having the value considered a "raw" string.    
      /// </summary>
      /// <param name="serializerType">Specified serialization type; <see cref="SettingsStoreSerializerType.Auto"/> is not accepted.</param>
      /// <param name="valueDeserialized">The target entry value in its store format.</param>
      /// <param name="logger"><see cref="ILogger"/> instance where this method callers logs information relevant to developer including inner exceptions.</param>
      /// <returns>The serialized value.</returns>
      /// <exception cref="ArgumentOutOfRangeException">The <see cref="SettingsStoreSerializerType"/> option was wrong.</exception>
      /// <exception cref="InvalidOperationException">The value cannot be treated as a primitive type.</exception>
      /// <since 8.0 />
      [NotNull]
      public static string SerializeStorageKey(
        SettingsStoreSerializerType serializerType,
        [NotNull]object valueDeserialized, [NotNull] ILogger logger)
      {
        if (valueDeserialized == null) throw new ArgumentNullException("valueDeserialized");
        if (logger == null) throw new ArgumentNullException("logger");

        try
        {
          string returnValue;
          switch (serializerType)
          {
            case SettingsStoreSerializerType.Auto:
              throw new ArgumentOutOfRangeException("serializerType", serializerType,
                                                    "The serializer must be defined. “Auto” is not a valid choice at this point.");

            case SettingsStoreSerializerType.Primitive:
              SettingsStorageHelpers.StorageValueTypeId primitiveType;
              Type typeSerialized = valueDeserialized.GetType();

              if (typeSerialized == TypeOf.Int32)
              {
                primitiveType = SettingsStorageHelpers.StorageValueTypeId.Integer;
              }
              else if (typeSerialized == TypeOf.String)
              {
                primitiveType = SettingsStorageHelpers.StorageValueTypeId.String;
              }
              else if (!SettingsStorageHelpers.MapPrimitiveTypesToStorageTypesWithCoersion.TryGetValue(typeSerialized,
                                                                                                  out primitiveType))
              {
                throw new InvalidOperationException(string.Format("{0} cannot be treated as a primitive type.",
                                                                  typeSerialized.FullName));
              }

              switch (primitiveType)
              {
                case SettingsStorageHelpers.StorageValueTypeId.Boolean:
                  if (typeSerialized != TypeOf.Boolean)
                  {
                    returnValue = (string)Convert.ChangeType(
                      Convert.ChangeType(valueDeserialized, TypeOf.Boolean), TypeOf.String);
                  }
                  else
                  {
                    returnValue = (string)Convert.ChangeType(valueDeserialized, TypeOf.String);
                  }

                  break;

                case SettingsStorageHelpers.StorageValueTypeId.Integer:
                  ulong ser1CastedInteger;
                  if (typeSerialized == TypeOf.UInt64)
                  {
                    ser1CastedInteger = (ulong)valueDeserialized ;
                  }
                  else if (typeSerialized == TypeOf.Int32)
                  {
                    ser1CastedInteger = (ulong)(int)valueDeserialized;
                  }
                  else
                  {
                    ser1CastedInteger = (ulong)Convert.ChangeType(valueDeserialized, TypeOf.UInt64);
                  }
                  returnValue = ser1CastedInteger.ToString("X", CultureInfo.InvariantCulture);

                  break;

                case SettingsStorageHelpers.StorageValueTypeId.Floating:
                  double ser1CastedFloating;
                  if (typeSerialized == TypeOf.Double)
                  {
                    ser1CastedFloating = (double)valueDeserialized;
                  }
                  else
                  {
                    ser1CastedFloating = (double)Convert.ChangeType(valueDeserialized, TypeOf.Double);
                  }
                  ulong floatingCast = (ulong)BitConverter.DoubleToInt64Bits(ser1CastedFloating);
                  returnValue = floatingCast.ToString("X", CultureInfo.InvariantCulture);
                  break;

                case SettingsStorageHelpers.StorageValueTypeId.String:
                  returnValue = StringToLocalNameSerializer.Serialize((string)valueDeserialized);
                  break;

                case SettingsStorageHelpers.StorageValueTypeId.Blob:
                  throw new InvalidOperationException(
                    string.Format("Blob is not a type suitable for primitive-type serializer."));

                default:
                  throw new InvalidOperationException("Unknown storage type ID.");
              }

              break;

            case SettingsStoreSerializerType.TypeConverterToInvariantString:
              returnValue =
                StringToLocalNameSerializer.Serialize(valueDeserialized.ToInvariantString(logger));
              break;

            case SettingsStoreSerializerType.XmlSerializer:
              var xmlSerializationWriter = new StringWriter();
              new XmlSerializer(valueDeserialized.GetType()).Serialize(xmlSerializationWriter, valueDeserialized);
              returnValue =
                StringToLocalNameSerializer.Serialize(xmlSerializationWriter.ToString());
              break;

            case SettingsStoreSerializerType.XamlSerializer:
              returnValue =
                StringToLocalNameSerializer.Serialize(XamlWriter.Save(valueDeserialized));
              break;

            case SettingsStoreSerializerType.BinaryFormatter:
              var binarySerializationWriter = new MemoryStream();
              new BinaryFormatter().Serialize(binarySerializationWriter, valueDeserialized);
              returnValue =
                binarySerializationWriter.GetBuffer().ToHexString();
              break;

            default:
              throw new ArgumentOutOfRangeException("serializerType", serializerType, "Unexpected value serializer type.");
          }

          return returnValue;
        }
        catch (Exception)
        {
          throw;
        }
      }

      /// <summary>
      /// Converts a <see cref="string"/> value which can be treated as part of a CLR name to an encoded <see cref="string"/> value.
      /// Meant to be serialized as a primitive type to a settings storage subkey.
      /// </summary>
      /// <since 8.0 />
      public static class StringToLocalNameSerializer
      {
        public static bool IsLetThruChar(char ch)
        {
          return (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') ||
                 (ch >= 'a' && ch <= 'z');
        }

        private static readonly char EscapeCharacter = '_';

        private static readonly int[] myIsLetThruChars = new Func<int[]>(() =>
                                                                           {
                                                                             var array = new int[128];
                                                                             array[0] = 1;
                                                                             for (int i = '0'; i <= '9'; i++)
                                                                               array[i] = 1;
                                                                             for (int i = 'A'; i <= 'Z'; i++)
                                                                               array[i] = 1;
                                                                             for (int i = 'a'; i <= 'z'; i++)
                                                                               array[i] = 1;
                                                                             return array;
                                                                           }).Invoke();

        // Letters and digits pass as they are; any other char, the escape char included, is
        // written as the escape char and four hex digits of its code, so the result is a valid
        // local name.
        [NotNull]
        public static string Serialize([NotNull] string value)
        {
          if (value == null) throw new ArgumentNullException("value");
          var sb = new System.Text.StringBuilder(value.Length);
          foreach (char ch in value)
          {
            if (ch < myIsLetThruChars.Length && ch != 0 && myIsLetThruChars[ch] != 0)
              sb.Append(ch);
            else
              sb.Append(EscapeCharacter).Append(((int) ch).ToString("X4", CultureInfo.InvariantCulture));
          }
          return sb.ToString();
        }

        [NotNull]
        public static string Deserialize([NotNull] string value)
        {
          if (value == null) throw new ArgumentNullException("value");
          var sb = new System.Text.StringBuilder(value.Length);
          for (int i = 0; i < value.Length; i++)
          {
            char ch = value[i];
            if (ch == EscapeCharacter && i + 4 < value.Length)
            {
              sb.Append((char) int.Parse(value.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
              i += 4;
            }
            else
              sb.Append(ch);
          }
          return sb.ToString();
        }
      }
    }
  }
}
