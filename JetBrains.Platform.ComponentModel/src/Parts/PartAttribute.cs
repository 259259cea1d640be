/*
 * Abstract base for class attributes, inherited by subclasses, one per class.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Parts
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
  public abstract class PartAttribute : Attribute
  {
  }
}
