/*
 * Hooks into a ComponentContainer so that requesting a type marked with EnsureLoaded first
 * requests each type it lists. The listed types are also added to the implementations created for
 * that request. A set of types currently in BeforeGetComponent catches chains that come back to a
 * type still being processed.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using JetBrains.Container.Utils;

namespace JetBrains.Container
{
  public class EnshureLoadedBinder
  {
    private readonly ComponentContainer myContainer;
    private readonly Hashset myCalledComponents = new Hashset();

    public EnshureLoadedBinder(ComponentContainer container)
    {
      myContainer = container;
      container.OnGetComponent += OnGetComponent;
      container.BeforeGetComponent += OnBeforeGetComponent;
    }

    /// <summary>
    /// For example, if IA is marked EnsureLoaded(typeof(IB)) and IB is marked
    /// EnsureLoaded(typeof(IA)), requesting IA requests IB. That in turn requests IA again, which
    /// throws and lists the types in progress.
    /// </summary>
    private void OnBeforeGetComponent(Type component)
    {
      if (myCalledComponents.Contains(component))
      {
        StringBuilder result = new StringBuilder();
        foreach(object o in myCalledComponents.Values)
          result.AppendFormat("{0}, ", o);

        throw new ComponentContainerException("Recustion on EnsureLoaded: " + result);
      }

      myCalledComponents.Add(component);

      foreach (EnsureLoaded attr in component.GetCustomAttributes(typeof(EnsureLoaded),true))
      {
        foreach (Type type in attr.TypesToEnsure)
        {
          myContainer.GetComponents(type);
        }
      }

      myCalledComponents.Remove(component);
    }

    /// <summary>
    /// Returning null for an unmarked type keeps the registered list. For a marked type, the listed
    /// types join the registered ones, so they are constructed along with the component.
    /// </summary>
    private IEnumerable OnGetComponent(Type component, ICollection implementationTypes)
    {
      if (!component.IsDefined(typeof(EnsureLoaded), true))
        return null;
      
      var implementations = new ArrayList(implementationTypes);

      foreach (EnsureLoaded attr in component.GetCustomAttributes(typeof(EnsureLoaded), true))
      {
        implementations.AddRange(attr.TypesToEnsure);
      }

      return implementations;
    }
  }
}
