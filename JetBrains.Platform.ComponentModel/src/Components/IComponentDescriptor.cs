/*
 * Extends an object descriptor with its exposed interfaces, a Resolve step and its current
 * lifecycle state.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  public interface IComponentDescriptor : IObjectDescriptor
  {
    IEnumerable<Type> Interfaces { get; }
    void Resolve();
    ComponentState State { get; }

  }
}
