/*
 * Class-only, non-inherited component attribute. The parameterless form passes
 * ProgramConfigurations.ALL to ComponentAttribute, and the other form passes the given
 * configurations.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// MeansImplicitUse marks annotated classes as instantiated, with no fixed constructor signature.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  public class SolutionComponentAttribute : ComponentAttribute
  {
    public SolutionComponentAttribute() : base(ProgramConfigurations.ALL)
    {
    }

    public SolutionComponentAttribute(ProgramConfigurations programConfigurations) : base(programConfigurations)
    {
    }
  }
}
