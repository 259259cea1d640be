using System;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// The properties of a project file in the model.
  /// </summary>
  public interface IProjectFileProperties : IProjectFilePropertiesData
  {
    /// <summary>
    /// Until disposed, setting a property raises no change each; on dispose one change is raised
    /// for all of them when <paramref name="shouldNotify"/> is set and a value changed.
    /// </summary>
    IDisposable CreateDisableNotificationCookie(bool shouldNotify = true);
  }
}
