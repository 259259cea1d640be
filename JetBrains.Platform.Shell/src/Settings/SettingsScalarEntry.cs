/*
 * Describes a settings entry that holds a single value: its raw default, the value's catalogue
 * type, its storage value type and a resolved serializer. GetDefaultValueInEntryMemberType binds
 * the catalogue type to a runtime type and coerces the raw default to it, logging and falling back
 * instead of throwing. The static GetDefaultValue gets a default through a store's schema or,
 * without a store, by reflection over the key class member.
 */
using System;
using System.Linq.Expressions;

using JetBrains.Annotations;

using JetBrains.Application.Parts;
using JetBrains.Application.Settings.Storage;
using JetBrains.Extension;
using JetBrains.Util.Special;
using JetBrains.Util;

namespace JetBrains.Application.Settings
{
    public class SettingsScalarEntry : SettingsEntry
    {
        [CanBeNull]
        public readonly object RawDefaultValue;
        public readonly SettingsStoreSerializerType
                              ValueSerializer;

        public readonly SettingsStorageHelpers.StorageValueTypeId SettingsStorageEntryType;

        [NotNull]
        public readonly PartCatalogueType ValueClrType;

        internal SettingsScalarEntry([NotNull] string localName,
                             [NotNull] SettingsKey parent,
                             [NotNull] string description,
                             [NotNull] PartCatalogueType typeEntryMember,
                             [NotNull] string sSettingsKeyClassMemberName,
                               SettingsStorageHelpers.StorageValueTypeId
                                                    typeSettingsStorageEntry,
                             [CanBeNull] object rawDefaultValue,
                               SettingsStoreSerializerType
                                                    valueSerializer)
            : base(localName, parent, description, typeEntryMember, sSettingsKeyClassMemberName)
        {
            // Auto must be resolved to a concrete serializer before the entry is built.
            if (valueSerializer == SettingsStoreSerializerType.Auto)
                throw new ArgumentOutOfRangeException("valueSerializer", valueSerializer,
                    "The Auto value serializer type is not valid here. It must be resolved into the actual serializer type.");

            SettingsStorageEntryType = typeSettingsStorageEntry;

            RawDefaultValue = rawDefaultValue;
            ValueSerializer = valueSerializer;

            // The value type is the declared type of the key class member, taken from the base
            // class.
            ValueClrType = SettingsKeyClassMemberClrType;
        }

        /// <summary>
        /// The two failure paths differ. If the type cannot be bound, the method logs and returns
        /// null. If the raw default cannot be coerced to the bound type, it logs and returns that
        /// type's GetDefaultValue result. Both paths log through the parent key's logger.
        /// </summary>
        [CanBeNull]
        public object GetDefaultValueInEntryMemberType()
        {
            Type runtimeValueType = null;
            try
            {
                 runtimeValueType = ValueClrType.Bind();
            } catch (Exception e)
            {
                var ise = new InvalidOperationException(
                    string.Format(
                        "Could not bind entry {0}.{1} value type {2} to a runtime CLR type.",
                        Parent.LocalName, LocalName, ValueClrType.LocalName),
                        e);
                ILoggerEx.LogOuterDataException(Parent.myLogger, ise, null);
                return null;
            }

            try
            {
                return SettingsStorageHelpers.CoerceEntryDefaultValueToRuntimeType(RawDefaultValue,
                                                                          runtimeValueType,
                                                                          Parent.myLogger);
            } catch (Exception e)
            {
                ILoggerEx.LogOuterDataException(Parent.myLogger, e,
                    string.Format("Could not coerce entry {0}.{1} default value of {2}.",
                                  Parent.LocalName,
                                  LocalName,
                                  RawDefaultValue.QuoteIfNeeded()));

                return runtimeValueType.GetDefaultValue();
            }
        }

        /// <summary>
        /// With a store, the entry is looked up in the store's schema and the result is cast to
        /// TValue. Without a store, the default is read from the key class by reflection. logger is
        /// used only on the reflection path and falls back to Logger.Interface when null.
        /// </summary>
        public static TValue GetDefaultValue<TKeyClass, TValue>([CanBeNull] ISettingsStore settings,
                                                                [NotNull] Expression<Func<TKeyClass, TValue>>
                                                                                             lambdaexpression,
                                                                [NotNull] ILogger logger = null)
        {
            if (lambdaexpression == null)
                throw new ArgumentNullException("lambdaexpression");

            if (settings != null)
                return (TValue) settings.Schema.GetScalarEntry(lambdaexpression).
                                GetDefaultValueInEntryMemberType();

            return SettingsEntryAttribute.ReflectionHelpers.
                   GetDefaultValueFromRuntimeType(lambdaexpression, logger ?? Logger.Interface);
        }
    }
}
