using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel.PropertiesExtender
{
  /// <summary>
  /// Helpers of the property extenders, which the IDE calls from its own code at any time.
  /// </summary>
  public static class VSExtenderUtils
  {
    /// <summary>
    /// Runs the action under the read lock; a failure is logged under the name and not passed back into
    /// the IDE.
    /// </summary>
    public static void ExecuteReadLock([NotNull] IShellLocks locks, [NotNull] string name, [NotNull] Action action)
    {
      if (locks == null) throw new ArgumentNullException("locks");
      if (action == null) throw new ArgumentNullException("action");
      try
      {
        locks.ExecuteWithReadLock(action);
      }
      catch (Exception ex)
      {
        Logger.LogException(new LoggerException(name, ex));
      }
    }
  }
}
