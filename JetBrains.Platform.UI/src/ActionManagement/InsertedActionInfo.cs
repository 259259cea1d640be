/*
 * Holds, in readonly fields, one action together with the action group it was inserted into;
 * LoadedActionsInfo stores these per actions resource.
 */
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ActionManagement {
  public class InsertedActionInfo {
    public readonly IActionGroup ModifiedActionGroup;
    public readonly IActionBase InsertedAction;

    public InsertedActionInfo(IActionGroup modifiedActionGroup, IActionBase insertedAction) {
      ModifiedActionGroup = modifiedActionGroup;
      InsertedAction = insertedAction;
    }
  }
}
