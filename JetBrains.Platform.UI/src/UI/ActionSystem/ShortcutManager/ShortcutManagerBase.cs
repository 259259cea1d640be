/*
 * Keeps shortcut bindings per shortcut scheme. Each scheme's entry is created lazily through the
 * subclass factory CreateSchemeEntry and cached in a dictionary. Additions and removals are
 * recorded in the named scheme's entry and, when that scheme is the current one, forwarded to
 * virtual hooks that subclasses override to update live bindings. Queries read from the current
 * scheme's entry. In this base class, selecting or applying a scheme only changes CurrentScheme.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Application.Progress;

namespace JetBrains.UI.ActionSystem.ShortcutManager
{
  public abstract class ShortcutManagerBase<TSchemeEntry> : IShortcutManager where TSchemeEntry : ISchemeEntry
  {
    /// <summary>
    /// Holds one entry per scheme, created on first request and never removed.
    /// </summary>
    private readonly Dictionary<ShortcutScheme, TSchemeEntry> mySchemes = new Dictionary<ShortcutScheme, TSchemeEntry>();

    protected ShortcutManagerBase(Lifetime lifetime, IActionManager actionManager)
    {
      ActionManager = actionManager;
      // Until a scheme is selected, GetShortcutsWithScopes creates and queries an entry for
      // NotSet.
      CurrentScheme = ShortcutScheme.NotSet;
    }

    public ShortcutScheme CurrentScheme { get; private set; }

    protected IActionManager ActionManager { get; private set; }

    protected abstract TSchemeEntry CreateSchemeEntry(ShortcutScheme scheme);

    protected TSchemeEntry GetEntry(ShortcutScheme scheme)
    {
      TSchemeEntry entry;
      // This is a lookup or create-and-cache step, so repeated calls for one scheme return the
      // same entry.
      if (!mySchemes.TryGetValue(scheme, out entry))
      {
        entry = CreateSchemeEntry(scheme);
        mySchemes.Add(scheme, entry);
      }
      
      return entry;
    }

    protected TSchemeEntry CurrentEnry
    {
      get { return GetEntry(CurrentScheme); }
    }

    public virtual void AddShortcut(ShortcutScheme scheme, IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      // None and NotSet never hold shortcuts; the call is logged and ignored before any entry is
      // created for them.
      if (scheme == ShortcutScheme.None || scheme == ShortcutScheme.NotSet)
      {
        Logger.LogError("Cannot set shortcuts for schema {0}", scheme);
        return;
      }

      GetEntry(scheme).AddShortcut(action, scope, shortcut);
      // Schemes other than the current one get only their stored entry updated.
      if (scheme == CurrentScheme)
      {
        ApplyShortcutToCurrentScheme(action, scope, shortcut);
      }
    }

    public virtual void RemoveShortcut(ShortcutScheme scheme, IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      if (scheme == ShortcutScheme.None || scheme == ShortcutScheme.NotSet)
      {
        Logger.LogError("Cannot remove shortcuts for schema {0}", scheme);
        return;
      }

      GetEntry(scheme).RemoveShortcut(action, scope, shortcut);

      if (scheme == CurrentScheme)
      {
        RemoveShortcutFromCurrentScheme(action, scope, shortcut);
      }
    }

    public virtual IList<Pair<ActionShortcut, ShortcutScope>> GetShortcutsWithScopes(IExecutableAction action)
    {
      return CurrentEnry.GetShortcuts(action).ToList();
    }

    public virtual void SelectShortcutScheme(ShortcutScheme scheme)
    {
      CurrentScheme = scheme;
    }

    /// <summary>
    /// The base class ignores progress and only records the selection.
    /// </summary>
    public virtual void ApplyShortcutScheme(ShortcutScheme scheme, IProgressIndicator progress)
    {
      SelectShortcutScheme(scheme);
    }

    /// <summary>
    /// Does nothing by default; subclasses that bind shortcuts live override this and its removal
    /// counterpart.
    /// </summary>
    protected virtual void ApplyShortcutToCurrentScheme(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
    }

    protected virtual void RemoveShortcutFromCurrentScheme(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
    }
  }
}
