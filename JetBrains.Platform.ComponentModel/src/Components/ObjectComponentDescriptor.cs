/*
 * Wraps an existing non-null object as a component descriptor. It exposes the types that
 * GetAllAssignableToTypes returns for the object's runtime type. It needs no resolution and always
 * reports the Initialized state.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Reflection;

namespace JetBrains.Application.Components
{
  // Useful for custom instances, or for non-concrete types
  public class ObjectComponentDescriptor : IComponentDescriptor, IObjectDescriptor
  {
    private readonly object myInstance;

    public ObjectComponentDescriptor([NotNull] object instance)
    {
      if (instance == null) throw new ArgumentNullException("instance");
      myInstance = instance;
    }

    public IEnumerable<Type> Interfaces
    {
      // Computed on each read rather than cached.
      get { return myInstance.GetType().GetAllAssignableToTypes(); }
    }

    public void Resolve()
    { // Always already initialized
    }

    public object Instance
    {
      get { return myInstance; }
    }

    public ComponentState State
    {
      get { return ComponentState.Initialized; }
    }

    public override string ToString()
    {
      return string.Format("ObjectComponent {{ {0} }}", myInstance.GetType().Name);
    }
  }
}
