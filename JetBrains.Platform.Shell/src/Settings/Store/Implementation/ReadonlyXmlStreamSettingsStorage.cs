/*
 * Builds a settings storage under the given lifetime, fills it once from an XML stream and returns
 * it, without setting up any way to write it back.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation {
  public static class ReadonlyXmlStreamSettingsStorage {
    [NotNull]
    public static ISettingsStorage ReadFromXmlStream([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull, InstantHandle] Stream stream,
                                                     [NotNull] ILogger logger) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");
      if (stream == null) throw new ArgumentNullException("stream");
      if (logger == null) throw new ArgumentNullException("logger");

      var storage = SettingsStorageFactory.CreateStorage(lifetime, name, logger);
      Lifetimes.Using(lifeSerializer => {
        ISettingsStorageStreamSerialization serialization = new SettingsStorageXmlStreamSerialization(lifetime, storage);

        // The stream is passed to the loader through a callback and is used only during this call,
        // and the load is flagged as the first one.
        serialization.Load(SettingsStorageLoadFlag.FirstTime, F => F(stream), logger);
      });

      return storage;
    }
  }
}
