using JetBrains.Application.Settings.Storage.Persistence;

namespace JetBrains.Application.Settings.Storage
{
  /// <summary>
  /// A settings storage whose entries can be loaded from and saved to a persistent form.
  /// </summary>
  public interface ISettingsStorageSerializable : ISettingsStorage, ISettingsStorageEntriesSerialization
  {
  }
}
