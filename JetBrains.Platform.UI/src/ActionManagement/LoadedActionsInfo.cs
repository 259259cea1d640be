/*
 * Records, per actions resource, the actions created from it and the actions it inserted into
 * groups. Both maps are keyed by the same pair of assembly name and XML resource name, taken from
 * an ActionsAssembly when adding. ClearAssemblyActions can therefore drop everything one resource
 * contributed in one call, and the getters return its lists by the same key.
 */
using System.Collections.Generic;
using JetBrains.Util;
using JetBrains.Metadata.Utils;

namespace JetBrains.ActionManagement {
  public class LoadedActionsInfo {
    private readonly OneToListMap<Pair<AssemblyNameInfo, string>, IUpdatableAction> myCreatedActions = new OneToListMap<Pair<AssemblyNameInfo, string>, IUpdatableAction>();
    private readonly OneToListMap<Pair<AssemblyNameInfo, string>, InsertedActionInfo> myInsertedActions = new OneToListMap<Pair<AssemblyNameInfo, string>, InsertedActionInfo>();

    public void AddCreatedAction(ActionsAssembly assembly, IUpdatableAction action) {
      myCreatedActions.AddValue(Pair.Of(assembly.AssemblyNameInfo, assembly.ActionsXml), action);
    }

    public void AddInsertedActions(ActionsAssembly assembly, IActionGroup group, IEnumerable<IActionBase> actions) {
      // Each inserted action gets its own record pointing at the same group, so a group given
      // three actions yields three entries under the key.
      foreach(IActionBase act in actions) {
        var info = new InsertedActionInfo(group, act);
        myInsertedActions.AddValue(Pair.Of(assembly.AssemblyNameInfo, assembly.ActionsXml), info);
      }
    }

    public void ClearAssemblyActions(Pair<AssemblyNameInfo,string> resource) {
      // Each map is checked on its own, since a resource may have created actions but inserted
      // none, or the reverse.
      if (myCreatedActions.ContainsKey(resource)) {
        myCreatedActions.RemoveKey(resource);
      }
      if (myInsertedActions.ContainsKey(resource)) {
        myInsertedActions.RemoveKey(resource);
      }
    }

    public IList<IUpdatableAction> GetCreatedActions(Pair<AssemblyNameInfo,string> resource) {
      return myCreatedActions[resource];
    }

    public IList<InsertedActionInfo> GetInsertedActions(Pair<AssemblyNameInfo,string> resource) {
      return myInsertedActions[resource];
    }

  }
}
