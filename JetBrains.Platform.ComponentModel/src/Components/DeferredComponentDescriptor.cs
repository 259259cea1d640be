/*
 * Describes a component whose instance comes from a caller-supplied factory delegate. At
 * construction the delegate is wrapped in a LocalLazy and is not called. It is evaluated only by
 * the Instance getter, which refuses to run until Resolve has set myIsResolved. Exceptions from
 * the factory are rewrapped with the first interface's name, and a null result is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.Components
{
  public class DeferredComponentDescriptor : IComponentDescriptor, IObjectDescriptor
  {
    private readonly ICollection<Type> myInterfaces;
    // myInstance is not actually an instance, it is a generator. The naming is unfortunate
    private LocalLazy<object> myInstance;
    /// <summary>
    /// Set by Resolve and never cleared; Instance throws until it is true.
    /// </summary>
    private bool myIsResolved;

    public DeferredComponentDescriptor([NotNull] ICollection<Type> interfaces, [NotNull] Func<object> FGetInstance)
    {
      if (interfaces == null) throw new ArgumentNullException("interfaces");
      if (FGetInstance == null) throw new ArgumentNullException("FGetInstance");

      // At least one interface is required because ToString and the creation error message both
      // read the first one.
      if (interfaces.IsEmpty()) throw new ArgumentOutOfRangeException("interfaces", "There must be at least one interface.");
      myInterfaces = interfaces;

      myInstance = new LocalLazy<object>(FGetInstance, LazyExecutionMode.ExecutionAndPublication);
    }

    IEnumerable<Type> IComponentDescriptor.Interfaces
    {
      get { return myInterfaces; }
    }

    void IComponentDescriptor.Resolve()
    {
      myIsResolved = true;
    }

    [NotNull]
    object IObjectDescriptor.Instance
    {
      get
      {
        if (!myIsResolved)
        {
          throw new InvalidOperationException("The component has not been resolved.");
        }

        object value;
        try
        {
          value = myInstance.GetValue();
        }
        catch (Exception ex)
        {
          throw new InvalidOperationException(string.Format("Error creating {0} deferred component instance.", myInterfaces.First().Name.QuoteIfNeeded()), ex);
        }

        // Null could happen if you do a dependency registration with the wrong dependency type registrations
        if (value == null) throw new NullReferenceException("The component instance does not have a value.");
        return value;
      }
    }

    /// <summary>
    /// Reports ComponentState.Null whether or not Resolve ran or the instance was created.
    /// </summary>
    ComponentState IComponentDescriptor.State
    {
      get { return ComponentState.Null; }
    }

    public override string ToString()
    {
      return string.Format("DeferredComponent@{0}", myInterfaces.First().Name.QuoteIfNeeded());
    }
  }
}
