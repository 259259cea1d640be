/*
 * Shell component that registers the text control actions and their shortcuts as soon as it is
 * constructed, using the injected action, shortcut and command services.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;

namespace JetBrains.TextControl.Actions.Adapters
{
  [ShellComponent]
  public class InitActionSystemAdapter
  {
    private readonly IActionManager myActionManager;
    private readonly IShortcutManager myShortcutManager;
    private readonly ICommandProcessor myCommandProcessor;

    public InitActionSystemAdapter(IActionManager actionManager, IShortcutManager shortcutManager, ICommandProcessor commandProcessor)
    {
      myActionManager = actionManager;
      myShortcutManager = shortcutManager;
      myCommandProcessor = commandProcessor;

      // Init is virtual and runs inside the constructor, so an override executes before a subclass
      // constructor body has set its own fields.
      Init();
    }

    protected virtual void Init()
    {
      // true also registers the shortcut keys.
      ActionSystemAdapter.Init(true, myActionManager, myShortcutManager, myCommandProcessor);
    }

    public IActionManager ActionManager
    {
      get { return myActionManager; }
    }
  }
}
