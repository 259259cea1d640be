/*
 * Class-only, non-inherited component attribute. Its parameterless constructor uses
 * ProgramConfigurations.ALL, and its other constructor forwards the given configurations to
 * ComponentAttribute.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// MeansImplicitUse tells analysis tools that annotated classes are instantiated implicitly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  public class SolutionInstanceComponentAttribute : ComponentAttribute
  {
    public SolutionInstanceComponentAttribute() : base(ProgramConfigurations.ALL)
    {
    }

    public SolutionInstanceComponentAttribute(ProgramConfigurations programConfigurations) : base(programConfigurations)
    {
    }
  }
}
