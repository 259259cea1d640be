/*
 * Turns the file system tracker's auto-commit on and off together with the application-active
 * state for the given lifetime. All three arguments are required, and a null one throws.
 */
using System;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.Annotations;

namespace JetBrains.UI.Components
{

  public class SuspendFileSystemTrackerWhenInactive
  {
    public SuspendFileSystemTrackerWhenInactive([NotNull] Lifetime lifetime, [NotNull] IFileSystemTracker filetracker, [NotNull] IIsApplicationActiveState activestate)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (filetracker == null) throw new ArgumentNullException("filetracker");
      if (activestate == null) throw new ArgumentNullException("activestate");

      activestate.IsApplicationActive.FlowInto(lifetime, filetracker.AutoCommitEnabled);
      // Set after binding, so auto-commit starts on, and later changes to the active state flow in
      // over it.
      filetracker.AutoCommitEnabled.Value = true;
    }
  }
}
