/*
 * Defines the five primitive kinds a settings storage can hold and the CLR types behind them. It
 * validates key local names and types against those kinds. It also picks, for a CLR type name and
 * a serializer choice, which storage kind the value is written as. Storage-level defaults and
 * byte-array-aware equality support comparing stored values. ResolveAutoSerializer must run before
 * GetSettingsStorageSerializedType, which rejects Auto. Both read the primitive-name map kept on
 * SettingsEntryAttributeBase.ReflectionHelpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage
{
    public static class SettingsStorageHelpers
    {
        /// <summary>
        /// Starts from Defines.IsModeAssert and is a mutable internal field, so other code in the
        /// assembly can change it at run time.
        /// </summary>
        internal static bool OptionTrace = Defines.IsModeAssert;

        /// <summary>
        /// This enumeration defines different settings storage primitive types that are allowed.
        /// </summary>
        public enum StorageValueTypeId
        {
            Boolean = 0,
            Integer = 1,
            Floating = 2,
            String = 3,
            Blob = 4
        }

        /// <summary>
        /// Lookups run both ways: from a kind to its CLR type and from a CLR type back to its kind.
        /// AssertValidStoreType uses both directions.
        /// </summary>
        public static readonly BidirectionalMap<StorageValueTypeId, Type> MapTypeIds;

        /// <summary>
        /// Each kind has exactly one CLR type. Integer is long and Floating is double, so narrower
        /// numeric values must be widened before they match.
        /// </summary>
        static SettingsStorageHelpers()
        {
            var map = new BidirectionalMap<StorageValueTypeId, Type>();
            map.Add(StorageValueTypeId.Boolean, typeof(bool));
            map.Add(StorageValueTypeId.Integer, typeof(long));
            map.Add(StorageValueTypeId.Floating, typeof(double));
            map.Add(StorageValueTypeId.String, typeof(string));
            map.Add(StorageValueTypeId.Blob, typeof(byte[]));
            MapTypeIds = map;
        }

        /// <summary>
        /// The result is discarded: with OnError.Throw an invalid name surfaces as the thrown
        /// exception.
        /// </summary>
        public static void AssertValidLocalName([NotNull] string sKeyLocalName)
        {
            IsValidLocalName(sKeyLocalName, OnError.Throw);
        }

        /// <summary>
        /// Checks if a local name is valid for all purposes.
        /// If not the invalid character reason is reported to OnError rethrow Exception.
        /// </summary>
        public static bool IsValidLocalName([NotNull] string sKeyLocalName, [CanBeNull] OnError onerror = null)
        {
            // A null name always throws, even when no onerror is given; only empty and
            // bad-character names go through onerror.
            if (sKeyLocalName == null) throw new ArgumentNullException("sKeyLocalName");

            if (sKeyLocalName.IsEmpty())
            {
                if (onerror != null)
                    onerror.Handle(new ArgumentOutOfRangeException("sKeyLocalName", "The local name must not be empty."));

                return false;
            }

            // Every character must be a letter, a decimal digit or connector punctuation. Example:
            // "my_key1" passes, since '_' is connector punctuation. "my-key" fails at '-', and so
            // does any space.
            foreach (char c in sKeyLocalName)
            {
                var category = char.GetUnicodeCategory(c);

                switch (category)
                {
                    case UnicodeCategory.UppercaseLetter: /* Lu */
                    case UnicodeCategory.LowercaseLetter: /* Ll */
                    case UnicodeCategory.TitlecaseLetter: /* Lt */
                    case UnicodeCategory.ModifierLetter: /* Lm */
                    case UnicodeCategory.OtherLetter: /* Lo */
                    case UnicodeCategory.DecimalDigitNumber: /* Nd */
                    case UnicodeCategory.ConnectorPunctuation: /* Pc */
                        continue;

                    // Stops at the first bad character, so only one error is reported per name.
                    default:
                        if (onerror != null)
                            PostError(onerror, sKeyLocalName, category, c);
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Wraps the whole name in an ArgumentOutOfRangeException and hands it to onerror, which
        /// decides whether to throw, log or ignore it.
        /// </summary>
        private static void PostError(OnError onerror, string sKeyLocalName, UnicodeCategory category, char c)
        {
            var error = new ArgumentOutOfRangeException(
                "sKeyLocalName",
                sKeyLocalName,
                "Settings key local name is not allowed to contain non-word characters.");
            onerror.Handle(error);
        }

        /// <summary>
        /// Accepts only the exact five CLR types in MapTypeIds. For example, typeof(int) is
        /// rejected here even though it can be coerced to Integer.
        /// </summary>
        public static void AssertValidStoreType([NotNull] Type type)
        {
            if (type == null) throw new ArgumentNullException("type");

            if (!MapTypeIds.ContainsRight(type))
            {
                var argout = new ArgumentOutOfRangeException(
                    "type",
                    type,
                    "This type is not a valid settings storage primitive type.");
                throw argout;
            }
        }

        /// <summary>
        /// Guards against casted enum values outside the five declared kinds.
        /// </summary>
        public static void AssertValidStoreType([NotNull] StorageValueTypeId type)
        {
            if (!MapTypeIds.ContainsLeft(type))
            {
                var argout = new ArgumentOutOfRangeException(
                    "type",
                    type,
                    "This type ID is not a valid settings storage primitive type ID.");
                throw argout;
            }
        }

        /// <summary>
        /// Just Object.Equals only it handles array types by-value rather than by-reference
        /// </summary>
        public static bool ValueEquals([CanBeNull] object α, [CanBeNull] object β)
        {
            // Byte arrays are compared element by element. All other values, arrays of other
            // element types included, fall through to Object.Equals.
            var aα = α as byte[];
            if (aα != null)
            {
                var aβ = β as byte[];
                // A byte array never equals a non-array or null. Two arrays of unequal length
                // differ without scanning.
                if (aβ == null)
                    return false;
                if (aα.Length != aβ.Length)
                    return false;
                for (var i = 0; i < aα.Length; i++)
                    if (aα[i] != aβ[i])
                        return false;

                return true;
            }

            // Two nulls are equal here. If only β is a byte array, α is not one, so the result is
            // false unless α's own Equals says otherwise.
            return Equals(α, β);
        }

        /// <summary>
        /// If the seriailzer is auto, it will select among primitive or type converter, depending
        /// on the type, otherwise, the specified serializer is returned back
        /// </summary>
        public static SettingsStoreSerializerType ResolveAutoSerializer(
            SettingsStoreSerializerType serializer,
            [NotNull] string sTypeFullName)
        {
            // An empty type name is rejected before any lookup.
            if (sTypeFullName.IsEmpty())
                throw new ArgumentNullException("sTypeFullName");

            // A serializer given explicitly is returned unchanged, without checking that it suits
            // the type.
            if (serializer != SettingsStoreSerializerType.Auto)
                return serializer;

            // Auto resolves to Primitive when the full type name is a key in the primitive-name
            // map. For example, a name in that map gives Primitive, and any other name gives
            // TypeConverterToInvariantString.
            if (SettingsEntryAttributeBase.ReflectionHelpers.myMapPrimitiveTypeNamesToStorageTypesWithCoersion.ContainsKey(
                sTypeFullName))
                return
                    SettingsStoreSerializerType.
                        Primitive;

            return SettingsStoreSerializerType.TypeConverterToInvariantString;
        }

        /// <summary>
        /// For given CLR type, which serializer we pick
        /// </summary>
        [NotNull]
        public static StorageValueTypeId GetSettingsStorageSerializedType([NotNull] string sClrTypeFullName, SettingsStoreSerializerType valueSerializer)
        {
            // An empty CLR type name is rejected before the serializer is examined.
            if (sClrTypeFullName.IsEmpty())
                throw new ArgumentNullException("sClrTypeFullName");

            StorageValueTypeId typeid;

            switch (valueSerializer)
            {
                // Auto carries no storage kind of its own, so callers must resolve it first with
                // ResolveAutoSerializer.
                case SettingsStoreSerializerType.Auto:
                    throw new ArgumentOutOfRangeException("valueSerializer", valueSerializer, "The Auto value serializer type is not valid here. It must be resolved into the actual serializer type.");

                // The kind comes from the primitive-name map. The formatted text is the message
                // used when the name has no entry.
                case SettingsStoreSerializerType.Primitive:
                    typeid = SettingsEntryAttributeBase.ReflectionHelpers.myMapPrimitiveTypeNamesToStorageTypesWithCoersion.
                        GetValue(sClrTypeFullName, string.Format("Cannot apply primitive coersion serializer to type {0} because it cannot be coersed to any of the primitive storage types.", sClrTypeFullName.QuoteIfNeeded()));
                    break;

                // Text-producing serializers (type converter, XML, XAML) all store their output as
                // String.
                case SettingsStoreSerializerType.TypeConverterToInvariantString:
                    typeid = StorageValueTypeId.String;
                    break;

                case SettingsStoreSerializerType.XmlSerializer:
                    typeid = StorageValueTypeId.String;
                    break;

                case SettingsStoreSerializerType.XamlSerializer:
                    typeid = StorageValueTypeId.String;
                    break;

                // Binary formatter output is bytes, stored as Blob.
                case SettingsStoreSerializerType.BinaryFormatter:
                    typeid = StorageValueTypeId.Blob;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("valueSerializer", valueSerializer, "Unsupported serializer type.");
            }
            // Checks that the chosen kind is one of the five in MapTypeIds before returning it.
            AssertValidStoreType(typeid);
            return typeid;
        }

        [CanBeNull]
        public static object CoerceEntryDefaultValueToRuntimeType([CanBeNull] object oValue, [NotNull] Type typeTarget, [NotNull] ILogger logger)
        {
            // oValue may be null, but the target type may not.
            if (typeTarget == null)
                throw new ArgumentNullException("typeTarget");

            // A null default for a string entry becomes the empty string, matching the String
            // storage default, instead of going through coercion.
            if (oValue == null && typeTarget == TypeOf.String)
                return "";

            // Every other case, null values included, is delegated to CoercePrimitiveValueToType,
            // which reports through the given logger.
            return oValue.CoercePrimitiveValueToType(typeTarget, logger);
        }

        /// <summary>
        /// Gets the storage's default value depending on its type. This is the storage-level default
        /// value, never to be confused with entry's default value.
        /// </summary>
        [NotNull]
        public static object GetStorageDefaultValue(StorageValueTypeId typeid)
        {
            // Each kind yields its zero value in the exact CLR type named by MapTypeIds, so
            // ValueEquals against a stored value of that kind works.
            switch (typeid)
            {
                case StorageValueTypeId.Boolean:
                    return false;

                case StorageValueTypeId.Integer:
                    // This boxes a long, the type that MapTypeIds names for Integer, so a
                    // by-value comparison with a stored long zero gives true.
                    return 0L;

                case StorageValueTypeId.Floating:
                    // This boxes a double, the type that MapTypeIds names for Floating.
                    return 0d;

                case StorageValueTypeId.String:
                    return "";

                // Returns the shared empty byte array instance, not a new array on each call.
                case StorageValueTypeId.Blob:
                    return EmptyArray<byte>.Instance;

                default:
                    // Reached only for enum values outside the five declared kinds.
                    throw new ArgumentOutOfRangeException("typeid");
            }
        }


        /// <summary>
        /// Maps more CLR types than MapTypeIds, onto the same five kinds. Every integral type and
        /// char goes to Integer, float, double and decimal go to Floating, and string and byte[] go
        /// to their own kinds.
        /// </summary>
        public static readonly Dictionary<Type, StorageValueTypeId> MapPrimitiveTypesToStorageTypesWithCoersion =
            new Dictionary<Type, StorageValueTypeId>
                {
                    {typeof(bool), StorageValueTypeId.Boolean},
                    {typeof(char), StorageValueTypeId.Integer},
                    {typeof(sbyte), StorageValueTypeId.Integer},
                    {typeof(byte), StorageValueTypeId.Integer},
                    {typeof(short), StorageValueTypeId.Integer},
                    {typeof(ushort), StorageValueTypeId.Integer},
                    {typeof(int), StorageValueTypeId.Integer},
                    {typeof(uint), StorageValueTypeId.Integer},
                    {typeof(long), StorageValueTypeId.Integer},
                    {typeof(ulong), StorageValueTypeId.Integer},
                    {typeof(float), StorageValueTypeId.Floating},
                    {typeof(double), StorageValueTypeId.Floating},
                    {typeof(decimal), StorageValueTypeId.Floating},
                    {typeof(string), StorageValueTypeId.String},
                    {typeof(byte[]), StorageValueTypeId.Blob}
                };
    }
}
