/*
 * Copies settings from one source model to another through an intermediate writable storage mount
 * point that exists only inside a scoped lifetime. The source fills the mount point, an optional
 * caller callback can then change it, and the target writes out whatever it holds.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.src.Settings.ImportExport.Model
{
  public class ImportExportRun
  {
    public static void Run(
      [NotNull] SettingsSourceModel from,
      [NotNull] SettingsSourceModel to,
      [NotNull] ILogger logger,
      Action<ISettingsStorageMountPoint> FFilter = null)
    {
      if (from == null) throw new ArgumentNullException("from");
      if (to == null) throw new ArgumentNullException("to");
      if (logger == null) throw new ArgumentNullException("logger");
      // The intermediate storage and mount point are tied to this lifetime and released when the
      // lambda returns, so reading, filtering and writing must all finish inside it.
      Lifetimes.Using(lifetime =>
      {
        var storage = SettingsStorageFactory.CreateStorage(lifetime, "ImportExportRunIntermediate", logger);
        var mountPoint = new SettingsStorageMountPoint(
          storage,
          SettingsStorageMountPoint.MountPath.Default, MountPointFlags.IsWritable,
          0d, IsAvailable.Always, null);
        from.ReadFromSelectedSource(mountPoint, logger);
        try
        {
          if (FFilter != null) FFilter(mountPoint);  // optional filter constraing what is written
        }
        catch (Exception exception)
        {
          // Filter failures go to the logger instead of escaping directly, so if the logger only
          // logs, the write below still runs on what the filter left.
          logger.LogOrThrowException(exception, new ForeignCodeExorigin());
        }
        to.WriteToSelectedSource(mountPoint, logger);
      });
    }
  }
}
