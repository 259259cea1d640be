/*
 * Declares the shared constants that name context data, the marker types behind two of them, and
 * one shell-wide rule. Contexts built on selection or application-wide state carry a marker value,
 * and ShellDataRules uses that marker to decide whether to supply a ComponentContainerForFactoring
 * that wraps the shell container.
 */
using System.Windows;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util.dataStructures;

namespace JetBrains.Application.DataContext
{

  /// <summary>Contains well-known DataConstant-s.</summary>
  public abstract class DataConstants
  {
    /// <summary>
    /// Screen point.
    /// </summary>
    public static readonly DataConstant<Boxed<Point>> ScreenPoint = new DataConstant<Boxed<Point>>("ScreenPoint");

    public static readonly DataConstant<CurrentSelectionContext> CurrentSelectionContext = new DataConstant<CurrentSelectionContext>("CurrentSelectionContext");
    public static readonly DataConstant<ApplicationContext> ApplicationContext = new DataConstant<ApplicationContext>("ApplicationContext");

    public static readonly DataConstant<ComponentContainerForFactoring> ComponentContainerForFactoring = new DataConstant<ComponentContainerForFactoring>("DocumentSelection");
  }

  public class CurrentSelectionContext
  {
    /// <summary>
    /// Each read builds a new object; Equals and GetHashCode below make all of them
    /// interchangeable.
    /// </summary>
    public static CurrentSelectionContext Instance
    {
      get { return new CurrentSelectionContext(); }
    }



    public override int GetHashCode()
    {
      return 0;
    }

    public override bool Equals(object obj)
    {
      // Equal exactly when obj has the same runtime type, so any two instances match while null or
      // a subclass instance does not; the constant hash of zero agrees with this.
      return Equals(obj != null ? obj.GetType() : null, GetType());
    }
  }

  public class ApplicationContext
  {
    public static ApplicationContext Instance
    {
      get { return new ApplicationContext(); }
    }



    public override int GetHashCode()
    {
      return 0;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj != null ? obj.GetType() : null, GetType());
    }
  }

  public class ComponentContainerForFactoring
  {
    public readonly IComponentContainer Container;
    public ComponentContainerForFactoring(IComponentContainer container)
    {
      Container = container;
    }
  }



  [ShellComponent]
  public class ShellDataRules
  {
    public ShellDataRules(Lifetime lifetime, DataContexts contexts, IComponentContainer container)
    {
      // The getter returns null, leaving the constant undefined for this rule, unless
      // CheckAnyNotNull holds for the application or selection marker; registration lasts for the
      // component's lifetime.
      contexts.RegisterDataRule(lifetime, new AmbientApplicationOrSelectionDataRule<ComponentContainerForFactoring>("ShellComponentContainerForFactoring", DataConstants.ComponentContainerForFactoring,
        dc => !dc.CheckAnyNotNull(DataConstants.ApplicationContext, DataConstants.CurrentSelectionContext) ? null : new ComponentContainerForFactoring(container)));
    }
  }
}
