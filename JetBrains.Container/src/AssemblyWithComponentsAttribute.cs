/*
 * Assembly-level marker that binders check before they scan an assembly's types for components.
 */
using System;

namespace JetBrains.Container
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class AssemblyWithComponentsAttribute : Attribute
  {
  }
}
