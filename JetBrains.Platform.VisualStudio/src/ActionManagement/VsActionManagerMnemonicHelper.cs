/*
 * Refreshes the actions of one action group and assigns them menu mnemonics, storing the resulting
 * text in the manager's text cache. Each action is first updated inside a short-lived data
 * context, and its text is cached and wrapped in a DummyMenuItem. After that context has ended, a
 * MnemonicProcessor runs over all the wrappers, and whatever text it leaves on each wrapper is
 * cached again under the same action ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.VsIntegration.ActionManagement
{
  internal static class VsActionManagerMnemonicHelper
  {
    internal static void UpdateMnemonics([NotNull] VsActionManager manager, [NotNull] IActionGroup group, bool bUpdateChildActions)
    {
      if (manager == null)
        throw new ArgumentNullException("manager");
      if (group == null)
        throw new ArgumentNullException("group");

      List<DummyMenuItem> items = new List<DummyMenuItem>();
      // The lifetime ends when this lambda returns, so the data context exists only during the
      // update loop and is no longer alive when mnemonics are assigned below.
      JetBrains.DataFlow.Lifetimes.Using(lifetime =>
      { 
        IDataContext actionDataContext = manager.DataContexts.CreateOnActiveControl(lifetime);
        foreach (IActionBase actionBase in group.Actions)
        {
          IUpdatableAction actionUpdatable = actionBase as IUpdatableAction;
          if (actionUpdatable == null)
            continue;

          // Nested groups are never updated here; other actions are updated either when the caller
          // forces it or when they have no text yet to cache.
          if (!(actionUpdatable is IActionGroup) && (bUpdateChildActions || actionUpdatable.Presentation.Text.IsEmpty()))
            actionUpdatable.Update(actionDataContext);

          string text = actionUpdatable.Presentation.Text;
          // A null text leaves any earlier cached value for this action untouched.
          if (text != null)
            manager.SetCachedText(actionUpdatable.Id, text);

          // Wrappers are added even when the text is null, so the processor sees the whole group.
          items.Add(new DummyMenuItem(actionUpdatable));
        }
      });
      // The second argument is passed as null.
      new MnemonicProcessor().UpdateMnemonics(items.Cast<INamedUiItem>(), null);
      foreach (DummyMenuItem item in items)
      {
        if (item.Text != null)
          manager.SetCachedText(item.ActionId, item.Text);
      }
    }

    /// <summary>
    /// Adapter that gives the mnemonic processor an action's ID and a text it can read and write;
    /// it always reports that it can take a mnemonic.
    /// </summary>
    private class DummyMenuItem : INamedUiItem
    {
      [NotNull]
      private readonly string myActionId;

      [CanBeNull]
      private string myText;

      public DummyMenuItem([NotNull] IUpdatableAction action)
      {
        if (action == null)
          throw new ArgumentNullException("action");
        myActionId = action.Id;
        // Captures the text as it stands after the optional update in the loop above.
        Text = action.Presentation.Text;
      }

      [NotNull]
      public string ActionId
      {
        get
        {
          return myActionId;
        }
      }

      public bool CanHaveMnemonic
      {
        get
        {
          return true;
        }
      }

      public string Text
      {
        get
        {
          return myText;
        }
        set
        {
          myText = value;
        }
      }
    }
  }
}
