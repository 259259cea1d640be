/*
 * Method-only, non-inherited, single-use marker attribute; MeansImplicitUse keeps annotated
 * methods from appearing unused.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
  internal class ComponentFactoryAttribute : Attribute
  {
    public ComponentFactoryAttribute()
    {
    }
  }
}
