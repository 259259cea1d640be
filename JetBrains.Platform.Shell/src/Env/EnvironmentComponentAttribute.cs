/*
 * Marks a class as an environment-level component part, with a sharing scope given in the
 * attribute.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.Application.Env
{
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  public class EnvironmentComponentAttribute : PartAttribute
  {
    public EnvironmentComponentAttribute(Sharing sharing) {}
  }
}
