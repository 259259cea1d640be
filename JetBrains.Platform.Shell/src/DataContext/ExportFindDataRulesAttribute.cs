/*
 * Marks providers of data rules and combines them into one source. FindDataRules receives the
 * providers with their export attributes and orders them by the attribute's Priority, highest
 * first. Each query concatenates the rules every provider returns, in that order. The sequences
 * are lazy, so providers are asked only when the result is enumerated.
 */
namespace JetBrains.Application.DataContext
{
  using System;
  using System.Linq;
  using System.Windows;
  using JetBrains.Annotations;
  using JetBrains.Application.Components;
  using JetBrains.DataFlow;
  using JetBrains.UI.CrossFramework;
  using JetBrains.Util;
  using JetBrains.Util.dataStructures;

  /// <summary>
  /// Registers an instance of a data rules provider.
  /// </summary>
  [MeansImplicitUse, AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true), BaseTypeRequired(typeof(IFindDataRules))]
  public class ExportFindDataRulesAttribute : ShellComponentAttribute
  {
    /// <summary>
    /// Priority of the provider; providers with a greater priority are queried first.
    /// </summary>
    public double Priority;
  }

  /// <summary>
  /// Provider of dynamic data rules.
  /// </summary>
  [ShellComponent]
  public class FindDataRules
  {
    readonly System.Collections.Generic.IEnumerable<IFindDataRules> myFinders;

    public FindDataRules([NotNull]Lifetime lifetime, [NotNull] IViewable<IFindDataRules> finders)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (finders == null)
        throw new ArgumentNullException("finders");

      // The comparison is negated to give descending order: priorities 2 and 10 put the provider
      // with 10 first.
      myFinders = finders.ToLiveOrderedEnumerable<IFindDataRules, ExportFindDataRulesAttribute>(lifetime, (α, β) => -α.Priority.CompareTo(β.Priority));
    }



    public System.Collections.Generic.IEnumerable<IDataRule> FindActiveDataRules()
    {
      return myFinders.SelectMany(finder => finder.FindActiveDataRules());
    }

    public System.Collections.Generic.IEnumerable<IDataRule> FindDataRulesAtPoint(Point ptScreen)
    {
      // The screen point itself is offered as the first rule, ahead of every provider's rules.
      return new[] { new DataRule<Boxed<Point>>("FindDataRulesAtThisPoint", DataConstants.ScreenPoint, new Boxed<Point>(ptScreen)) }
        .Concat(myFinders.SelectMany(finder => finder.FindDataRulesAtPoint(ptScreen)));
    }

    public System.Collections.Generic.IEnumerable<IDataRule> FindDataRulesInControl(EitherControl control)
    {
      return myFinders.SelectMany(finder => finder.FindDataRulesInControl(control));
    }
  }
}
