/*
 * Extension methods that migrate single values from a legacy settings table into the typed
 * context-bound settings store. Each one looks up the named property in the table, passing the
 * caller's default along with the name. It can optionally convert the value, then writes it to the
 * store entry selected by the target expression. The methods share no state, so a caller makes one
 * independent call per setting it migrates.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Upgrade {
    public static class UpgradeSettingsTableUtil {
        public static void UpgradeBoolSetting<TKeyClass>(
            [NotNull] this SettingsTableBase table, string propertyName, bool defaultValue, [NotNull] IContextBoundSettingsStore store,
            [NotNull] Expression<Func<TKeyClass, bool>> targetExpr) {
            var val = table.BoolProperties[propertyName, defaultValue];

            store.SetValue(targetExpr, val.Value);
        }

        /// <summary>
        /// This overload lets a boolean table entry fill a setting of another type, for example
        /// mapping true or false to members of an enum.
        /// </summary>
        public static void UpgradeBoolSetting<TKeyClass, TValueClass>(
            [NotNull] this SettingsTableBase table, string propertyName, bool defaultValue, [NotNull] IContextBoundSettingsStore store,
            [NotNull] Expression<Func<TKeyClass, TValueClass>> targetExpr, Func<bool, TValueClass> converterFunc) {
            var val = table.BoolProperties[propertyName, defaultValue];

            store.SetValue(targetExpr, converterFunc(val.Value));
        }

        public static void UpgradeIntSetting<TKeyClass>([NotNull] this SettingsTableBase table, string propertyName, int defaultValue, [NotNull] IContextBoundSettingsStore store,
                                                        [NotNull] Expression<Func<TKeyClass, int>> targetExpr) {
            var val = table.IntProperties[propertyName, defaultValue];

            store.SetValue(targetExpr, val.Value);
        }

        /// <summary>
        /// Same as the plain int overload, except the read integer is passed through the converter
        /// before storing, so the target setting may have any type.
        /// </summary>
        public static void UpgradeIntSetting<TKeyClass, TValueClass>([NotNull] this SettingsTableBase table, string propertyName, int defaultValue, [NotNull] IContextBoundSettingsStore store,
                                                                     [NotNull] Expression<Func<TKeyClass, TValueClass>> targetExpr, Func<int, TValueClass> converter) {
            var val = table.IntProperties[propertyName, defaultValue];

            store.SetValue(targetExpr, converter(val.Value));
        }

        public static void UpgradeStringSetting<TKeyClass>([NotNull] this SettingsTableBase table, string propertyName, string defaultValue,
                                                           [NotNull] IContextBoundSettingsStore store, [NotNull] Expression<Func<TKeyClass, string>> targetExpr) {
            // String values are read through GetString rather than through a typed property
            // indexer like the bool and int variants.
            var val = table.GetString(propertyName, defaultValue);

            store.SetValue(targetExpr, val);
        }

        public static void UpgradeEnumSetting<TKeyClass, TEnumValue>([NotNull] this SettingsTableBase table, string propertyName, TEnumValue defaultValue,
                                                                     [NotNull] IContextBoundSettingsStore store, [NotNull] Expression<Func<TKeyClass, TEnumValue>> targetExpr) {
            // The enum is kept in the table as an integer, so the default is turned into an int
            // for the same integer lookup.
            var val = table.IntProperties[propertyName, defaultValue.ToInt()];
            // The read integer is turned back into TEnumValue and passed through
            // CoerceEnumValueSlow before it is written.
            var target = val.Value.ToEnum<TEnumValue>().CoerceEnumValueSlow();

            store.SetValue(targetExpr, target);
        }
    }
}
