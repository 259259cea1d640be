/*
 * When the inspect-code settings ask to suppress built-in settings layers, this provider registers
 * a disk-operation suppression token on the file settings storage behavior for the binding
 * lifetime and logs that it did so. Otherwise it leaves the behavior unchanged.
 */
#region

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.DataFlow;
using JetBrains.ReSharper.Daemon;
using JetBrains.Threading;
using JetBrains.Util;

#endregion

namespace JetBrains.CommandLine.InspectCode.Settings
{
  public class BuildInSettingsLayersSupressor : FileSettingsStorageBehavior.IFileSettingsStorageBehaviorProvider
  {
    #region Fields

    [NotNull] readonly IInspectCodeSettings mySettings;
    [NotNull] readonly IToolLogger myToolLogger;

    #endregion

    #region .ctor

    public BuildInSettingsLayersSupressor(
      [NotNull] IInspectCodeSettings settings, 
      [NotNull] IToolLogger toolLogger)
    {
      mySettings = settings;
      myToolLogger = toolLogger;
    }

    #endregion

    #region Implementation of FileSettingsStorageBehavior.IFileSettingsStorageBehaviorProvider

    public void Bind(Lifetime lifetime, FileSettingsStorageBehavior behavior)
    {
      if (mySettings.SupressBuildInSettings)
      {
        myToolLogger.Info(
          "Build-in ReSharper settings layers are supressed.");

        // The token is a fresh object tied to the lifetime passed to Bind, so each Bind call adds
        // its own distinct entry.
        behavior.DiskOperationSuppression.Add(lifetime, new object());
      }
    }

    /// <summary>
    /// Edits are allowed for every path, whether or not suppression is on.
    /// </summary>
    public bool QueryEditFile(FileSystemPath path)
    {
      return true;
    }

    #endregion
  }
}
