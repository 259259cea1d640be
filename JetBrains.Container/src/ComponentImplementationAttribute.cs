/*
 * Class marker that JetContainer's binder uses to find component implementations.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Container
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class ComponentImplementationAttribute : Attribute
  {
  }
}
