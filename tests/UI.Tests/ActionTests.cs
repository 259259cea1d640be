/*
 * Checks that the composed test product loads the actions of this assembly's Actions.xml, binds
 * handlers to them by an explicit id or by class name, looks actions up by kind, and runs stacked
 * handlers top first. TestActionManager and TestShortcutManager are shell components for the test
 * product's container. GreetHandler and UITests_WaveActionHandler count their executions in static
 * fields. Those counts live as long as the process, so each test reads them first and asserts only
 * the increase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.UI.ActionSystem.ShortcutManager;
using JetBrains.Util;
using Xunit;
using static JetBrains.Application.Env.RunsProducts;

namespace UI.Tests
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

    /// <summary>
    /// Each call returns a fresh, empty Entry, so no two schemes share one shortcut map.
    /// </summary>
    protected override Entry CreateSchemeEntry(ShortcutScheme scheme)
    {
      return new Entry();
    }

    public class Entry : ISchemeEntry
    {
      /// <summary>
      /// One action maps to a list of (shortcut, scope) pairs, so the same shortcut under two
      /// scopes is two separate values of that action.
      /// </summary>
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
        // Drops the action's key together with every shortcut and scope listed under it.
        myShortcuts.RemoveKey(action);
      }

      public IEnumerable<Pair<ActionShortcut, ShortcutScope>> GetShortcuts(IExecutableAction action)
      {
        return myShortcuts[action];
      }
    }
  }

  /// <summary>Handler of UITests.Greet (Actions.xml of this assembly): counts its executions.</summary>
  [ActionHandler("UITests.Greet")]
  public class GreetHandler : IActionHandler
  {
    /// <summary>
    /// Static, so it counts across every product run in the process; tests compare it with a value
    /// read before executing.
    /// </summary>
    public static int Executions;

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    /// <summary>
    /// Does not call nextExecute, so this handler never passes on; handlers added below it never
    /// run.
    /// </summary>
    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      Executions++;
    }
  }

  /// <summary>Handler without an id: it serves the action its class name gives, UITests.Wave.</summary>
  [ActionHandler]
  public class UITests_WaveActionHandler : IActionHandler
  {
    /// <summary>
    /// Static like GreetHandler.Executions, and read the same way: as a difference from a value
    /// taken before.
    /// </summary>
    public static int Executions;

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      Executions++;
    }
  }

  public class ActionTests
  {
    [Fact]
    public void AnActionOfTheActionsXmlIsFoundByTheManagerAndItsHandlerExecutes()
    {
      TestProduct.InProduct(container =>
      {
        // The loader component is requested before the lookups, so it is created inside this
        // product run.
        container.GetComponent<JetBrains.ActionManagement.ActionLoader.ActionLoader>();
        var manager = container.GetComponent<IActionManager>();
        var greet = manager.GetExecutableAction("UITests.Greet");
        var wave = manager.GetExecutableAction("UITests.Wave");
        Assert.Equal("Greet", greet.Presentation.Text);
        // The menu is Greet, a separator, Wave; ReplaceSeparators turns the separator into null so
        // the array comparison can express it.
        Assert.Equal(new IActionBase[] {greet, null, wave}, ReplaceSeparators(manager.GetActionGroup("UITests.Menu").Actions));

        int greetBefore = GreetHandler.Executions, waveBefore = UITests_WaveActionHandler.Executions;
        // The empty data context is enough, since the handlers here never read their context.
        Assert.True(manager.ExecuteActionIfAvailable(greet, manager.DataContexts.Empty));
        Assert.True(manager.ExecuteActionIfAvailable(wave, manager.DataContexts.Empty));
        Assert.Equal(greetBefore + 1, GreetHandler.Executions);
        Assert.Equal(waveBefore + 1, UITests_WaveActionHandler.Executions);
      });
    }

    /// <summary>
    /// An element of an Actions.xml that cannot be loaded (the insert into a group declared nowhere) is logged with the
    /// loader's own message, and the elements after it are loaded.
    /// </summary>
    [Fact]
    public void AnInsertIntoAMissingGroupIsLoggedAndTheRestLoads()
    {
      var log = new StringWriter();
      string greet;
      // The listener is attached for exactly this product run and detached after it, so the log
      // holds only that run's messages.
      using (Logger.AppendListener(new TextWriterLogEventListener(log)))
        greet = TestProduct.InProduct(container =>
        {
          container.GetComponent<JetBrains.ActionManagement.ActionLoader.ActionLoader>();
          var action = container.GetComponent<IActionManager>().GetExecutableAction("UITests.Greet");
          // Returns null rather than dereferencing a missing action, so a failed load shows up as
          // a mismatch at the assertion below.
          return action == null ? null : action.Presentation.Text;
        });
      Assert.Equal("Greet", greet);
      Assert.Contains("Cannot insert into a group that does not exist.", log.ToString());
    }

    /// <summary>
    /// Keeps the actions in order and puts null at each separator, so a group compares equal to an
    /// array with null marking its separators.
    /// </summary>
    private static IActionBase[] ReplaceSeparators(IEnumerable<IActionBase> actions)
    {
      var result = new List<IActionBase>();
      foreach (var action in actions)
        result.Add(action is ISeparator ? null : action);
      return result.ToArray();
    }

    [Fact]
    public void LookupFindsOnlyActionsOfTheAskedKindAndKeepsTheFirstOfAnId()
    {
      TestProduct.InProduct(container =>
      {
        var manager = container.GetComponent<IActionManager>();
        // TryGetAction gives null for an unknown id, while GetExecutableAction and GetActionGroup
        // throw both for an unknown id and for an id of the other kind.
        Assert.Null(manager.TryGetAction("UITests.NoSuchAction"));
        Assert.Throws<InvalidOperationException>(() => { manager.GetExecutableAction("UITests.NoSuchAction"); });
        Assert.Throws<InvalidOperationException>(() => { manager.GetExecutableAction("UITests.Menu"); });
        Assert.Throws<InvalidOperationException>(() => { manager.GetActionGroup("UITests.Greet"); });

        var greet = manager.GetExecutableAction("UITests.Greet");
        // Creating a second action with an existing id yields a new object, but lookups by that id
        // still return the first.
        var second = manager.CreateAction("UITests.Greet", new ActionPresentation {Text = "Second"});
        Assert.NotSame(greet, second);
        Assert.Same(greet, manager.TryGetAction("UITests.Greet"));
      });
    }

    [Fact]
    public void HandlersRunTopFirstAndEachOnlyWhenTheOneAbovePassesOn()
    {
      TestProduct.InProduct(container =>
      {
        var manager = container.GetComponent<IActionManager>();
        var greet = manager.GetExecutableAction("UITests.Greet");
        var calls = new List<string>();
        var empty = manager.DataContexts.Empty;
        int greetBefore = GreetHandler.Executions;

        // Every handler added under this lifetime is removed when the lambda returns.
        Lifetimes.Using(lifetime =>
        {
          // The handler added last is on top, so execution goes top, then lower, then the loaded
          // GreetHandler, which raises its count by one.
          greet.AddHandler(lifetime, Handler(calls, "lower", true, true));
          greet.AddHandler(lifetime, Handler(calls, "top", true, true));
          Assert.True(manager.ExecuteActionIfAvailable(greet, empty));
          Assert.Equal(new[] {"top", "lower"}, calls);
          Assert.Equal(greetBefore + 1, GreetHandler.Executions);

          // A handler that does not pass on stops those below it.
          calls.Clear();
          // Stopper is now on top and does not call next, so top, lower and GreetHandler are all
          // skipped and the count stays.
          greet.AddHandler(lifetime, Handler(calls, "stopper", true, false));
          Assert.True(manager.ExecuteActionIfAvailable(greet, empty));
          Assert.Equal(new[] {"stopper"}, calls);
          Assert.Equal(greetBefore + 1, GreetHandler.Executions);

          // The top handler's update decides availability: unavailable, nothing executes.
          calls.Clear();
          // Disabler's update returns false; ExecuteActionIfAvailable then returns false and no
          // handler's execute runs.
          greet.AddHandler(lifetime, Handler(calls, "disabler", false, true));
          Assert.False(manager.ExecuteActionIfAvailable(greet, empty));
          Assert.Empty(calls);
        });

        // Handlers leave with their lifetime; the loaded handler is on top again.
        calls.Clear();
        Assert.True(manager.ExecuteActionIfAvailable(greet, empty));
        Assert.Empty(calls);
        // Two in total: one from the run inside the lifetime and one from this run of the loaded
        // handler alone.
        Assert.Equal(greetBefore + 2, GreetHandler.Executions);

        // An action without a handler of its own is unavailable.
        Assert.False(manager.ExecuteActionIfAvailable(manager.GetExecutableAction("UITests.Unhandled"), empty));
      });
    }

    /// <summary>
    /// Builds a handler whose update always answers available, and whose execute records its name
    /// and calls the next handler only when passOn is true.
    /// </summary>
    private static IActionHandler Handler(List<string> calls, string name, bool available, bool passOn)
    {
      return new DelegateActionHandler((context, presentation, nextUpdate) => available, (context, nextExecute) =>
      {
        calls.Add(name);
        if (passOn)
          nextExecute();
      });
    }
  }
}
