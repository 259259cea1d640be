/*
 * Immutable pair of the ID of the action that overrides a command and the chosen
 * QueryStatusHandling mode. The constructor rejects a null ID, so OverridingActionID is never
 * null.
 */
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.ActionManagement {
  internal class VsOverridenCommandInfo {
    public enum QueryStatusHandling {
      LIGHT,
      FULL,
      VISIBILITY,
      NONE
    }

    public readonly QueryStatusHandling HandlesQueryStatus;
    public readonly string OverridingActionID;

    public VsOverridenCommandInfo ([NotNull] string overridingActionID, QueryStatusHandling handlesQueryStatus)
    {
      if (overridingActionID == null) throw new System.ArgumentNullException("overridingActionID");
      OverridingActionID = overridingActionID;
      HandlesQueryStatus = handlesQueryStatus;
    }
  }
}
