/*
 * Extension helpers for writing migrated values into a bound settings store.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;

namespace JetBrains.Application.Configuration.Upgrade
{
  public static class SettingsUpgradeEx
  {
    public static void UpgradeValue<TKey, T>(this IContextBoundSettingsStore boundSettingsStore,
      [NotNull] Expression<Func<TKey, T>> expression, T value)
    {
      // Writes only when the stored value differs by object.Equals, so migrating a value equal to
      // the current one causes no write.
      if (!Equals(boundSettingsStore.GetValue(expression), value))
        boundSettingsStore.SetValue(expression, value);
    }

    public static void UpgradeIndexedValue<TSettingKey, TKey, TValue>(
      this IContextBoundSettingsStore boundSettingsStore,
      [NotNull] Expression<Func<TSettingKey, IIndexedEntry<TKey, TValue>>> expression, TKey key, TValue value)
      where TValue : class
    {
      // Unlike UpgradeValue, this writes unconditionally, without comparing against the stored
      // value.
      boundSettingsStore.SetIndexedValue(expression, key, value);
    }
  }
}
