/*
 * Keeps a popup menu's search state in observable properties and turns typed text into a filter
 * over menu items. Text typed into InputString reaches SearchString through a deferred binding,
 * and each new SearchString is turned into a SearchPredicate. CreateFilter rebuilds the item
 * bridge whenever the predicate changes, and reports busy and non-empty state back. SearchString
 * is locked with a readonly token that only the bindings carry, so it changes only through
 * InputString.
 */
using System;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Text;
using JetBrains.UI.PopupMenu;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
  public class SearchHost
  {
    public readonly Property<string> InputString = new Property<string>("InputString", "");
    public readonly Property<bool> IsActive = new Property<bool>("IsActive", false);
    public readonly Property<bool> IsAlwaysActive = new Property<bool>("IsAlwaysActive", false);
    public readonly Property<bool> IsPending = new Property<bool>("IsPending", false);
    public readonly Property<bool> IsValid = new Property<bool>("IsValid", false);
    public readonly Property<Func<string, bool>> SearchPredicate = new Property<Func<string, bool>>("SearchPredicate", JetFunc<string>.True);
    public readonly Property<string> SearchString = new Property<string>("SearchString", "");
    readonly Lifetime myLifetime;
    /// <summary>
    /// The bindings are given this token so they can write SearchString and IsPending after
    /// EnsureReadonly locks SearchString.
    /// </summary>
    readonly StandardPreconditions.ReadonlyToken myReadonlyCookie = new StandardPreconditions.ReadonlyToken("JetPopupMenu Search Host");
    PropertyBindingDeferred<string> myBindingPendingInput;
    /// <summary>
    /// Lets CreateFilter run only once per host.
    /// </summary>
    bool myCreatedFilter;

    public SearchHost([NotNull] Lifetime lifetime, [CanBeNull] ISettingsStore settingsStore)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      myLifetime = lifetime;
      InitDataFlow(lifetime, settingsStore);
    }

    public static bool IsMatch([NotNull] JetPopupMenuItem item, [NotNull] Func<string, bool> predicate)
    {
      if (item == null) throw new ArgumentNullException("item");
      if (predicate == null) throw new ArgumentNullException("predicate");

      // The display name and shortcut are joined with a space, so a query can match either one,
      // e.g. "Copy Ctrl+C".
      return predicate(item.DisplayName + " " + item.ShortcutText);
    }

    [Pure]
    public static Func<string, bool> MakeSearchPredicate(string searchstring)
    {
      if (searchstring == null) throw new ArgumentNullException("searchstring");

      if (searchstring.Length == 0)
        return JetFunc<string>.True;

      // Slash syntax selects a regex: "/ab+/" gives pattern "ab+", and "/ab+/i" drops the "i" and
      // then trims the slashes, giving "ab+" with case ignored. The EndsWith check ignores case,
      // so "/I" works too.
      if (searchstring.StartsWith("/"))
      {
        try
        {
          Regex regex;
          if (searchstring.EndsWith("/i", StringComparison.InvariantCultureIgnoreCase))
          {
            regex = new Regex(searchstring.Substring(0, searchstring.Length - 1).Trim('/'), RegexOptions.IgnoreCase | RegexOptions.Singleline);
          }
          else
          {
            regex = new Regex(searchstring.Trim('/'), RegexOptions.Singleline);
          }

          return txt => regex.IsMatch(txt);
        }
        catch (Exception ex)
        {
          // A pattern that fails to compile is logged and falls through to match-all, so the menu
          // stays unfiltered instead of empty.
          Logger.LogExceptionSilently(ex);
        }

        return JetFunc<string>.True;
      }
      else
      {
        return new IdentifierMatcher("*" + searchstring, IdentifierMatchingStyle.ContainsEachParticle).Matches;
      }
    }

    public void CommitPendingChanges()
    {
      // Pushes deferred input through at once; relies on the constructor having created the
      // binding.
      myBindingPendingInput.IncomingCommit.Fire();
    }

    public IMenuItemsFilter CreateFilter()
    {
      if (myCreatedFilter)
      {
        throw new InvalidOperationException("A filter has already been created by this host.");
      }

      myCreatedFilter = true;

      var filter = new MenuItemsFilter(myLifetime, "SearchHostFilter");
      // Each predicate value gets its own lifetime, so the previous bridge is torn down and
      // rebuilt with the new predicate.
      SearchPredicate.ForEachValue(myLifetime,
        (lifetimePredicate, regex) =>
        filter.InputItems.BridgeInto(lifetimePredicate, filter.OutputItems, null, item => IsMatch(item, regex)));
      IsPending.FlowInto(myLifetime, filter.IsBusy);
      // IsValid becomes true only while at least one item passes the filter.
      filter.OutputItems.AddRemove.Advise(myLifetime, () => IsValid.Value = filter.OutputItems.Count > 0);
      return filter;
    }

    void InitDataFlow(Lifetime lifetime, [CanBeNull] ISettingsStore settingsStore)
    {
      SearchString.FlowInto(lifetime, SearchPredicate, MakeSearchPredicate);
      SearchString.EnsureReadonly( myReadonlyCookie );

      IsAlwaysActive.WhenTrue(lifetime,
        lifetimeIsAlwaysActive =>
          {
            IsActive.Value = true;
            // While always-active holds, any change to false is cancelled.
            IsActive.BeforeChange.Advise_NoAcknowledgement(lifetimeIsAlwaysActive, args => { if (!args.New) args.Cancel = true; });
          });

      // On deactivation the text is cleared and committed at once, skipping the defer delay.
      IsActive.Change.Advise_FallingFrontHasNew(lifetime, () =>
        {
          InputString.Value = "";
          CommitPendingChanges();
        });

      // Without a settings store, the default defer time is used.
      var userInputDeferTime = settingsStore == null
        ? SettingsScalarEntry.GetDefaultValue(null, (UserInterfaceSettings s) => s.UserInputDeferTime, null)
        : settingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue((UserInterfaceSettings u) => u.UserInputDeferTime);
      myBindingPendingInput = new PropertyBindingDeferred<string>(lifetime, InputString, SearchString, userInputDeferTime, myReadonlyCookie);
      // Mirrors the deferred binding's pending flag into IsPending, which CreateFilter passes on
      // to the filter's IsBusy.
      new PropertyBinding<bool, bool>(lifetime, myBindingPendingInput.IsPending, IsPending, DataFlowDirection.OneWay, null, null, null, myReadonlyCookie);
    }
  }
}
