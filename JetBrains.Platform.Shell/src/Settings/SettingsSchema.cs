/*
 * Gives lookup access to the settings schema: keys by their key class type, and entries by a
 * lambda that selects a member of the key class. SettingsSchema is a shell component that passes
 * key lookups and the root key list to SettingsSchemaCollector. An entry lookup turns the lambda
 * into a member name, finds the key for the lambda's class type, then asks that key for the entry
 * by member name. The typed variants cast the result to a scalar or indexed entry and throw
 * InvalidOperationException when the kind does not match.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using JetBrains.Annotations;
using JetBrains.Reflection;

namespace JetBrains.Application.Settings
{
    public interface ISettingsSchema
    {
        [NotNull]
        SettingsKey  GetKey([NotNull] Type typeSettingsClass);

        [NotNull]
        SettingsKey  GetKey<TKey>();

        [NotNull]
        SettingsIndexedKey
                     GetIndexedKey<TKey>();

        [NotNull]
        SettingsEntry  GetEntry<TKeyClass, TEntryMemberType>([NotNull] Expression<Func<TKeyClass, TEntryMemberType>>
                                                                lambdaexpression);

        [NotNull]
        SettingsEntry  GetEntry<TKeyClass>(
            [NotNull] Expression<Func<TKeyClass, object>> lambdaexpression);

        [NotNull]
        IEnumerable<SettingsKey> RootKeys { get; }

        [NotNull]
        SettingsScalarEntry GetScalarEntry<TKeyClass, TEntryMemberType>(
            Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression);


        [NotNull]
        SettingsIndexedEntry GetIndexedEntry<TKeyClass, TEntryMemberType>(
            Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression);

        [NotNull]
        SettingsIndexedEntry  GetIndexedEntry
            <TKeyClass, TEntryIndex, TEntryValue>(
            Expression<Func<TKeyClass, Store.IIndexedEntry<TEntryIndex, TEntryValue>>>
                lambdaexpression);
    }


    [ShellComponent]
    public class SettingsSchema : ISettingsSchema
    {
        private readonly SettingsSchemaCollector  myCollector;

        public SettingsSchema(SettingsSchemaCollector collector)
        {
            myCollector = collector;
        }

        /// <summary>Gets the settings key associated with the given settings key
        /// class CLR type. </summary>
        [NotNull]
        public SettingsKey  GetKey(
                    [NotNull] Type typeSettingsClass)
        {
            if (typeSettingsClass == null)
                throw new ArgumentNullException("typeSettingsClass");

            return myCollector.GetKey(typeSettingsClass);
        }

        /// <summary>Gets the settings key associated with the given settings key
        /// class CLR type. </summary>
        [NotNull]
        public SettingsKey GetKey<TKey>()
        {
            return GetKey(typeof (TKey));
        }

        /// <summary>
        /// A key that is not a SettingsIndexedKey is reported as ArgumentOutOfRangeException naming
        /// the type.
        /// </summary>
        [NotNull]
        public SettingsIndexedKey GetIndexedKey<TKey>()
        {
            var key = GetKey<TKey>() as SettingsIndexedKey;

            if (key == null)
            {
                var iae = new ArgumentOutOfRangeException(
                    string.Format("The settings key {0} is not an indexed key.", typeof (TKey).Name),
                    (Exception) null);

                throw iae;
            }

            return key;
        }

        /// <summary>
        /// Only the class type and the member name taken from the lambda are used; TEntryMemberType
        /// plays no part in the lookup.
        /// </summary>
        [NotNull]
        public SettingsEntry GetEntry<TKeyClass, TEntryMemberType>(
                            [NotNull]Expression<Func<TKeyClass, TEntryMemberType>>
                                           lambdaexpression)
        {
            var typeSettingsClass = typeof(TKeyClass);
            var membername = lambdaexpression.GetInstanceMemberName();

            return GetEntry(typeSettingsClass, membername);
        }


        /// <summary>
        /// Same lookup for lambdas typed as returning object; the member name is still taken from
        /// the expression.
        /// </summary>
        [NotNull]
        public SettingsEntry GetEntry<TKeyClass>(
            [NotNull] Expression<Func<TKeyClass, object>> lambdaexpression)
        {
            var typeSettingsClass = typeof (TKeyClass);
            var membername = lambdaexpression.GetInstanceMemberName();

            return GetEntry(typeSettingsClass, membername);
        }

        /// <summary>
        /// Shared by both public GetEntry overloads. The key is resolved first and then asked for
        /// the entry, so failures for an unknown member come from SettingsKey.GetEntryByMemberName.
        /// </summary>
        [NotNull]
        SettingsEntry GetEntry([NotNull] Type typeSettingsClass,
                               [NotNull] string membername)
        {
            if (membername == null) throw new ArgumentNullException("membername");
            if (typeSettingsClass == null) throw new ArgumentNullException("typeSettingsClass");

            var key = GetKey(typeSettingsClass);

            return key.GetEntryByMemberName(membername);
        }


        /// <summary>
        /// Passed to the collector on every read; nothing is cached here.
        /// </summary>
        [NotNull]
        public IEnumerable<SettingsKey>
            RootKeys
        {
            get { return myCollector.GetRootKeys(); }
        }

        /// <summary>
        /// Goes through the generic GetEntry, then requires a SettingsScalarEntry; any other entry
        /// type throws InvalidOperationException with the entry in the message.
        /// </summary>
        [NotNull]
        public SettingsScalarEntry GetScalarEntry<TKeyClass, TEntryMemberType>(
            Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression)
        {
            SettingsEntry entry = GetEntry(lambdaexpression);

            if (entry == null)
                throw new InvalidOperationException(
                    string.Format("Unexpected NULL retval."));

            var result = entry as SettingsScalarEntry;

            if (result == null)
            {
                var ex = new InvalidOperationException(
                    string.Format(
                        "The {0} settings entry cannot be used in this context because it is an indexed entry and does not represent a scalar value.",
                        entry));

                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Same path as GetScalarEntry, but requires a SettingsIndexedEntry.
        /// </summary>
        [NotNull]
        public SettingsIndexedEntry GetIndexedEntry<TKeyClass, TEntryMemberType>(
            Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression)
        {
            SettingsEntry entry = GetEntry(lambdaexpression);

            if (entry == null)
                throw new InvalidOperationException(
                    string.Format("Unexpected NULL retval."));

            var result = entry as SettingsIndexedEntry;

            if (result == null)
            {
                var ex = new InvalidOperationException(
                    string.Format(
                        "The {0} settings entry cannot be used in this context because it it not an indexed entry.",
                        entry));

                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Overload for members typed as IIndexedEntry. The index and value type parameters only
        /// shape the lambda's type, and the lookup itself matches the two-parameter overload.
        /// </summary>
        [NotNull]
        public SettingsIndexedEntry
            GetIndexedEntry
                <TKeyClass, TEntryIndex, TEntryValue>(
                Expression<Func<TKeyClass, Store.IIndexedEntry<TEntryIndex, TEntryValue>>>
                    lambdaexpression)
        {
            SettingsEntry entry = GetEntry(lambdaexpression);

            if (entry == null)
                throw new InvalidOperationException(
                    string.Format("Unexpected NULL retval."));

            var result = entry as SettingsIndexedEntry;

            if (result == null)
            {
                var ex = new InvalidOperationException(
                    string.Format(
                        "The {0} settings entry cannot be used in this context because it it not an indexed entry.",
                        entry));

                throw ex;
            }

            return result;
        }
    }

}
