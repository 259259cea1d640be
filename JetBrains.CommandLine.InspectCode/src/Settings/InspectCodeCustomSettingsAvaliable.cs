/*
 * Reports whether the custom settings layer is available. The answer is fixed at construction:
 * true only if the custom settings profile path is non-empty and names an existing file, and it is
 * logged once when true.
 */
#region

using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.Util;

#endregion

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeCustomSettingsAvaliable : IIsAvailable
  {
    #region Fields

    readonly bool myIsAvaliable;

    #endregion

    #region .ctor

    public InspectCodeCustomSettingsAvaliable(IInspectCodeSettings settings, IToolLogger logger)
    {
      var path = settings.CustomSettingsProfile;

      // IsEmpty is checked first, so ExistsFile is not queried for an empty path. The result is
      // never rechecked, so a file created or deleted later does not change it.
      myIsAvaliable = !path.IsEmpty && path.ExistsFile;

      if (myIsAvaliable)
        logger.Info("Custom settings layer is mounted. Used file {0}", path);
    }

    #endregion

    #region Implementation of IIsAvaliable

    /// <summary>
    /// The data context is ignored, and the value computed in the constructor is returned.
    /// </summary>
    public bool IsAvailable(IDataContext context)
    {
      return myIsAvaliable;
    }

    #endregion
  }
}
