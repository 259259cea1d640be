using System.Collections.Generic;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.UI.ActionSystem.ShortcutManager;
using JetBrains.Util;
using static JetBrains.Application.Env.RunsProducts;

namespace IDE.Tests
{
  /// <summary>
  /// The test product's action manager. The platform's own managers belong to the IDE integration,
  /// a later layer; this one adds nothing to the base registry.
  /// </summary>
  [ShellComponent]
  public class TestActionManager : ActionManager
  {
    public TestActionManager(Lifetime lifetime, ProductConfigurations productConfigurations, DataContexts dataContexts, IShellLocks shellLocks)
      : base(lifetime, productConfigurations, dataContexts, shellLocks, null)
    {
    }
  }

  /// <summary>
  /// The test product's shortcut manager: the base class's schemes, each kept as a map from an action
  /// to its shortcuts.
  /// </summary>
  [ShellComponent]
  public class TestShortcutManager : ShortcutManagerBase<TestShortcutManager.Entry>
  {
    public TestShortcutManager(Lifetime lifetime, IActionManager actionManager)
      : base(lifetime, actionManager)
    {
    }

    protected override Entry CreateSchemeEntry(ShortcutScheme scheme)
    {
      return new Entry();
    }

    public class Entry : ISchemeEntry
    {
      private readonly OneToListMap<IExecutableAction, Pair<ActionShortcut, ShortcutScope>> myShortcuts = new OneToListMap<IExecutableAction, Pair<ActionShortcut, ShortcutScope>>();

      public void AddShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
      {
        myShortcuts.AddValue(action, Pair.Of(shortcut, scope));
      }

      public void RemoveShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
      {
        myShortcuts.RemoveValue(action, Pair.Of(shortcut, scope));
      }

      public void RemoveAction(IExecutableAction action)
      {
        myShortcuts.RemoveKey(action);
      }

      public IEnumerable<Pair<ActionShortcut, ShortcutScope>> GetShortcuts(IExecutableAction action)
      {
        return myShortcuts[action];
      }
    }
  }
}
