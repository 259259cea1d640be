/*
 * Combines the settings state of an options-tree node's own optional dependent settings and of its
 * child nodes into one composite State property. The property is recomputed whenever a child is
 * added or removed, a child's state changes, or the own settings' state changes. Revert, reset and
 * force-default requests gather the matching action from each child and from the own settings, and
 * chain them into one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.Options
{
  public class OptionsAutomationBase : IOptionsAutomation2
  {
    private readonly IAutomation myContent;
    [CanBeNull] private readonly IDependentSettings myDependentSettings;
    [NotNull] private readonly SettingsStateIndicatorAutomation myIndicator;

    [NotNull, UsedImplicitly]
    protected readonly ICollectionEvents<IOptionsAutomation2> myChildren;

    /// <summary>
    /// Starts as Empty; the first recomputation inside the constructor overwrites it.
    /// </summary>
    private readonly IProperty<DependentSettingsState> myCompositeState;

    public OptionsAutomationBase(Lifetime lifetime,
      [CanBeNull] IDependentSettings dependentSettings, [CanBeNull] IAutomation content)
    {
      myDependentSettings = dependentSettings;
      myContent = content;

      myIndicator = new SettingsStateIndicatorAutomation(this);
      myChildren = new CollectionEvents<IOptionsAutomation2>(lifetime, "Children", new List<IOptionsAutomation2>(), true);
      myCompositeState = new Property<DependentSettingsState>(lifetime, "CompositeState", DependentSettingsState.Empty);
      // Must follow the assignments above, because the first recomputation reads myChildren and
      // writes State.Value.
      Init_CompositeState(lifetime);
    }

    private void Init_CompositeState([NotNull] Lifetime lifetime)
    {
      if (ReferenceEquals(lifetime, null)) throw new ArgumentNullException("lifetime");

      Init_CompositeState_Renew();
      myChildren.AddRemove.Advise_NoAcknowledgement(lifetime, Init_CompositeState_Renew);
      // Each child's subscription lives on the per-child lifetime that ForEachItem supplies, not
      // on the node's lifetime.
      myChildren.ForEachItem(lifetime, (lifeChild, child) =>
      {
        child.State.Change.Advise_NoAcknowledgement(lifeChild, Init_CompositeState_Renew);
      });
      if (myDependentSettings != null)
        myDependentSettings.State.Change.Advise_NoAcknowledgement(lifetime, Init_CompositeState_Renew);
    }

    /// <summary>
    /// Takes the maximum of each component, starting from false, AllClean and AllInDefault:
    /// IsActive is compared as 0 or 1, and Dirtiness and Defaultness by enum order. Children with
    /// IsActive false and true give true, and no options at all give the starting values.
    /// </summary>
    private void Init_CompositeState_Renew()
    {
      var isActive = false;
      var dirtiness = Dirtiness.AllClean;
      var defaultness = Defaultness.AllInDefault;

      var states =
        from option in CollectionUtil.Concat(myChildren.Cast<IDependentSettings>(), myDependentSettings)
        where ReferenceEquals(option, null) == false
        select option;

      // A null state or an exception in one option is logged and that option is skipped, so the
      // rest still count.
      foreach (var option in states)
      {
        try
        {
          var state = option.State.Value;
          if (state == null)
            throw new InvalidOperationException("The child state must not be Null.");
          if (state.IsActive.ToInt() > isActive.ToInt()) isActive = state.IsActive;
          if (state.Dirtiness > dirtiness) dirtiness = state.Dirtiness;
          if (state.Defaultness > defaultness) defaultness = state.Defaultness;
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
      State.Value = new DependentSettingsState(isActive, dirtiness, defaultness);
    }

    IDependentSettings IOptionsAutomation2.DependentSettings
    {
      get { return myDependentSettings; }
    }

    IAutomation IOptionsAutomation2.Content { get { return myContent; } }
    public SettingsStateIndicatorAutomation Indicator { get { return myIndicator; } }

    ICollection<IOptionsAutomation2> IOptionsAutomation2.Children
    {
      get { return myChildren; }
    }

    /// <summary>
    /// Added handlers are discarded, so no PropertyChanged is raised through this interface.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }

    public IProperty<DependentSettingsState> State
    {
      get { return myCompositeState; }
    }

    public Action RevertAction()
    {
      return AggregateActions(settings => settings.RevertAction());
    }

    public Action ResetAction()
    {
      return AggregateActions(settings => settings.ResetAction());
    }

    public Action ForceDefaultValueAction()
    {
      return AggregateActions(settings => settings.ForceDefaultValueAction());
    }

    /// <summary>
    /// Returns null when no option yields an action; otherwise it returns one action that runs the
    /// collected actions in order, children first and the own settings last. Each child's factory
    /// runs inside Logger.Catch. For example, two children returning actions and own settings
    /// returning null give an action that runs those two.
    /// </summary>
    [CanBeNull]
    private Action AggregateActions([NotNull] Func<IDependentSettings, Action> FGetChildAction)
    {
      if (ReferenceEquals(FGetChildAction, null)) throw new ArgumentNullException("FGetChildAction");

      var actions = CollectionUtil.Concat(myChildren.Cast<IDependentSettings>(), myDependentSettings)
        .WhereNotNull()
        .Select(x => Logger.Catch(() => FGetChildAction(x)))
        .WhereNotNull()
        .ToList();

      if (actions.Any() == false)
        return null;

      return () => actions.ForEach(x => x());
    }
  }
}
