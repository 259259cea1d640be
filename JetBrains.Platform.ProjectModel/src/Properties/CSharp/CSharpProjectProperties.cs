/*
 * Describes a C# project: it pairs managed build settings with a C# configuration and reports C#
 * as its language. It carries FactoryGuid, so CSharpProjectPropertiesFactory, built with the same
 * guid, reads it back.
 */
using System;
using System.Collections.Generic;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.Properties.Managed;

namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>
  /// Properties of a C# project.
  /// </summary>
  public class CSharpProjectProperties : ManagedProjectPropertiesBase
  {
    public static readonly Guid FactoryGuid = new Guid("4615A376-13A0-4ECE-910A-C55DAA7C6499");

    /// <summary>
    /// The parameterless form meets the new() constraint that the factory relies on before it fills
    /// the instance from the cache.
    /// </summary>
    public CSharpProjectProperties()
      : base(new ManagedProjectBuildSettings(), FactoryGuid)
    {
    }

    public CSharpProjectProperties(ICollection<Guid> projectTypeGuids, PlatformID platformId)
      : base(new ManagedProjectBuildSettings(), projectTypeGuids, platformId, FactoryGuid)
    {
    }

    public override ProjectLanguage DefaultLanguage
    {
      get { return ProjectLanguage.CSHARP; }
    }

    protected override IProjectConfiguration CreateConfiguration()
    {
      return new CSharpProjectConfiguration();
    }
  }
}
