/*
 * Routes help requests to registered IShowHelp handlers according to the kind of help asked for,
 * and shows an info message box when no handler takes the request. Handlers arrive through an
 * IViewable collection and are indexed under every kind they list in SupportedKinds. The offline
 * help calls go straight to a lazily created OfflineHelp.
 */
namespace JetBrains.UI.Application
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using JetBrains.Util.Lazy;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DataFlow;
  using JetBrains.Util;

  [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "Enumeration-based design is cleaner.")]
  [ShellComponent]
  public class HelpSystem
  {
    public enum HelpKind
    {
      Product,
      Msdn,
      /// <summary>Help on a product action, the keyword being the action's id.</summary>
      NamedAction
    }
    private readonly OneToListMap<HelpKind, IShowHelp> myShowHelps = new OneToListMap<HelpKind, IShowHelp>();
    readonly Util.Lazy.Lazy<OfflineHelp> myOfflineHelp;

    public HelpSystem(
      Lifetime lifetime,
      [NotNull] IViewable<IShowHelp> showhelps,
      [NotNull] Util.Lazy.Lazy<OfflineHelp> offlinehelp)
    {
      showhelps.View(lifetime, (valueLifetime, value) =>
        {
          foreach (var kind in value.SupportedKinds)
          {
            // The entry is added under valueLifetime, the handler's own lifetime, rather than the
            // component lifetime.
            myShowHelps.Add(valueLifetime, kind, value);
          }
        });
      myOfflineHelp = offlinehelp;
    }

    public void ShowOfflineHelp()
    {
      myOfflineHelp.Value.ShowOfflineHelp();
    }

    public bool IsOfflineHelpFilePresent()
    {
      return myOfflineHelp.Value.IsOfflineHelpFilePresent();
    }

    public virtual void ShowHelp([NotNull]string keyword, HelpKind kind)
    {
      if (keyword == null)
        throw new ArgumentNullException("keyword");

      // find any explicitly registered handler for that kind of help
      if (myShowHelps[kind].OrderBy(a => a.Priority).Any(a => a.ShowHelp(keyword, kind)))
        return;

      // Reached when no handler is registered for this kind or every registered handler returned
      // false.
      MessageBox.ShowInfo(String.Format("There is no help available for “{0}”.", keyword), "Help");
    }
  }
}
