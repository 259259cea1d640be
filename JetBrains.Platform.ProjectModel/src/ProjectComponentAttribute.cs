/*
 * Marks a class as a project component, optionally limited to certain ProjectKinds, which
 * ProjectComponentSelector checks against its own kind.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  public class ProjectComponentAttribute : ComponentAttribute
  {
    /// <summary>
    /// The parameterless form applies the component to all program configurations.
    /// </summary>
    public ProjectComponentAttribute() : base (ProgramConfigurations.ALL)
    {
    }

    public ProjectComponentAttribute(ProgramConfigurations programConfigurations) : base(programConfigurations)
    {
    }

    /// <summary>
    /// ProjectComponentSelector treats this value as a bit mask and compares it with its own kind.
    /// </summary>
    public ProjectKind ProjectKinds { get; set; }
  }
}
