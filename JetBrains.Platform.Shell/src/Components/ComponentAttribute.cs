/*
 * Marks a class as a component part, optionally limited to some program configurations.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.Application.Components
{
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
  public class ComponentAttribute: PartAttribute
  {
    /// <summary>
    /// With no arguments, the component applies to all program configurations.
    /// </summary>
    public ComponentAttribute()
      : this(ProgramConfigurations.ALL)
    {}
    public ComponentAttribute(ProgramConfigurations programConfigurations)
    {
      ProgramConfigurations = programConfigurations;
    }

    public ProgramConfigurations ProgramConfigurations { get; set; }
    ComponentInstantiation Instantiation { get; set; }
  }
}
