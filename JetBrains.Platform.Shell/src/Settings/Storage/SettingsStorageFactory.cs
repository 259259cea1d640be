/*
 * Creates settings storage: it checks every argument for null, then returns a flat storage built
 * from the name and logger.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage
{
    public static class SettingsStorageFactory
    {
        [NotNull]
        public static ISettingsStorageSerializable CreateStorage([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] ILogger logger)
        {
            // The lifetime is only checked here and is not passed on to the storage.
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (name == null) throw new ArgumentNullException("name");
            if (logger == null) throw new ArgumentNullException("logger");

            return new SettingsStorageFlat(name, logger);
        }
    }
}
