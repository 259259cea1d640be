/*
 * Builds data contexts and keeps the table of data rules registered for the whole shell.
 * Registration inserts each rule into a per-constant list kept in ascending priority order.
 * Contexts made by CreateWithDataRules receive that table as it is, along with a plain list of
 * additional rules. The control, point and active-control variants gather rules from FindDataRules
 * and put caller rules in front. They then go through CreateOnSelection, which appends the
 * selection marker rule before calling CreateWithDataRules.
 */
namespace JetBrains.Application.DataContext
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows;
  using JetBrains.Annotations;
  using JetBrains.Application.Components;
  using JetBrains.DataFlow;
  using JetBrains.Threading;
  using JetBrains.UI.CrossFramework;
  using JetBrains.Util;
  using JetBrains.Util.dataStructures;

  [ShellComponent]
  public class DataContexts
  {
    readonly FindDataRules myFindDataRules;

    readonly IDataContext myEmptyDataContext;

    [NotNull]
    readonly OneToListMap<IDataConstant, IDataRule> myDataRulesSorted = new OneToListMap<IDataConstant, IDataRule>();

    public DataContexts([NotNull] Lifetime lifetime, [NotNull] FindDataRules findDataRules)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (findDataRules == null)
        throw new ArgumentNullException("findDataRules");

      myFindDataRules = findDataRules;

      // A context with no rules at all, so every lookup on it yields null; it is shared by Empty
      // and CreateWithoutDataRules.
      myEmptyDataContext = new DataContext(lifetime);
    }

    public void RegisterDataRule<TValue>([NotNull] Lifetime lifetime, [NotNull] string datarulename, [NotNull] DataConstant<TValue> providedConstant, [NotNull]Func<IDataContext, TValue> getter) where TValue : class
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (providedConstant == null)
        throw new ArgumentNullException("providedConstant");
      if (getter == null)
        throw new ArgumentNullException("getter");

      RegisterDataRule(lifetime, new DataRule<TValue>(datarulename, providedConstant, getter));
    }

    public void RegisterDataRule([NotNull] Lifetime lifetime, [NotNull] IDataRule rule)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (rule == null)
        throw new ArgumentNullException("rule");

      var list = myDataRulesSorted[rule.OutputType];
      // The binary search keeps the list ascending by priority, which the evaluator relies on when
      // merging it with plain rules; for priorities 1, 5, 9 a new rule of priority 3 goes to index
      // 1.
      var indexAndIsFound = list.BinarySearch(rule.Priority, myFGetRulePriority);
      myDataRulesSorted.InsertValue(lifetime, indexAndIsFound.NearestIndexNotBelowTargetOrCount, rule.OutputType, rule);
    }



    static readonly Func<IDataRule, double> myFGetRulePriority = rule => rule.Priority;

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateOnActiveControl([NotNull] Lifetime lifetime, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      var datarules = myFindDataRules.FindActiveDataRules();

      if (datarulesAdditional != null)
        datarules = datarulesAdditional.Concat(datarules);

      return CreateOnSelection(lifetime, datarules);
    }

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateOnSelection([NotNull] Lifetime lifetime, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      // Marker rule defining CurrentSelectionContext, which ShellDataRules tests before supplying
      // the component container.
      var selectionRule = new DataRule<CurrentSelectionContext>("CurrentSelectionContext", DataConstants.CurrentSelectionContext, CurrentSelectionContext.Instance);

      var datarules = datarulesAdditional == null
                        ? new[] {selectionRule}
                        : datarulesAdditional.Concat(selectionRule);

      return CreateWithDataRules(lifetime, datarules);
    }

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateOnApplicationWideState([NotNull] Lifetime lifetime, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      var selectionRule = new DataRule<ApplicationContext>("ApplicationContext", DataConstants.ApplicationContext, ApplicationContext.Instance);

      var datarules = datarulesAdditional == null
                        ? new[] {selectionRule}
                        : datarulesAdditional.Concat(selectionRule);

      return CreateWithDataRules(lifetime, datarules);
    }

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateWithDataRules([NotNull] Lifetime lifetime, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      // The rule table is passed without copying; the additional rules are copied into a list when
      // the context is built, so lazy sequences from the finders are enumerated here.
      return new DataContext(lifetime, datarulesAdditional, myDataRulesSorted);
    }

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateWithoutDataRules([NotNull] Lifetime lifetime, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      // With no rules, the shared Empty context is returned and the given lifetime is not used.
      if (datarulesAdditional == null)
        return Empty;

      // Registered rules are left out; only the given rules are consulted.
      return new DataContext(lifetime, datarulesAdditional, null);
    }

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateAtScreenPoint([NotNull] Lifetime lifetime, Point ptScreen, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      // This sequence starts with a rule supplying the screen point itself as a boxed Point.
      var datarules = myFindDataRules.FindDataRulesAtPoint(ptScreen);

      if (datarulesAdditional != null)
        datarules = datarulesAdditional.Concat(datarules);

      return CreateOnSelection(lifetime, datarules);
    }

    [NotNull]
    [Guard(Rgc.Guarded)]
    public IDataContext CreateOnControl([NotNull] Lifetime lifetime, [NotNull] EitherControl control, IEnumerable<IDataRule> datarulesAdditional = null)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      var datarules = myFindDataRules.FindDataRulesInControl(control);

      if (datarulesAdditional != null)
        datarules = datarulesAdditional.Concat(datarules);

      return CreateOnSelection(lifetime, datarules);
    }



    [NotNull]
    public FindDataRules FindDataRules
    {
      get { return myFindDataRules; }
    }

    [NotNull]
    public IDataContext Empty
    {
      get { return myEmptyDataContext; }
    }
  }
}
