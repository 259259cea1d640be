/*
 * Marks a class as a shell component, the attribute type that product containers are built from
 * when they collect parts.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;

namespace JetBrains.Application
{
  /// <summary>
  /// Used for Shell components.
  /// </summary>
  [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class ShellComponentAttribute : ComponentAttribute
  {
    public ShellComponentAttribute()
    {
    }

    public ShellComponentAttribute(Sharing sharing, Lifecycle lifecycle, Creation creation, Access access)
    {
    }

    /// <summary>
    /// Passes the program configurations on to the base attribute.
    /// </summary>
    public ShellComponentAttribute(ProgramConfigurations programConfigurations) : base(programConfigurations)
    {
    }
  }
}
