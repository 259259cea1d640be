/*
 * Visual Basic project properties. Each instance gets its own new VB build settings and VBASIC as
 * its default language. Every configuration the base asks for is made as a VB configuration.
 */
using System;
using System.Collections.Generic;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.Build;
using JetBrains.ProjectModel.Properties.Managed;

namespace JetBrains.ProjectModel.Properties.VB
{
  /// <summary>
  /// Properties of a Visual Basic project.
  /// </summary>
  public class VBProjectProperties : ManagedProjectPropertiesBase
  {
    /// <summary>
    /// VBProjectPropertiesFactory is built with this same field, so the two always agree.
    /// </summary>
    public static readonly Guid FactoryGuid = new Guid("FEA1728C-BCC7-4CFC-A772-954C560D0588");

    public VBProjectProperties()
      : base(new VBBuildSettings(), FactoryGuid)
    {
    }

    public VBProjectProperties(ICollection<Guid> projectTypeGuids, PlatformID platformId)
      : base(new VBBuildSettings(), projectTypeGuids, platformId, FactoryGuid)
    {
    }

    public override ProjectLanguage DefaultLanguage
    {
      get { return ProjectLanguage.VBASIC; }
    }

    protected override IProjectConfiguration CreateConfiguration()
    {
      return new VBProjectConfiguration();
    }
  }
}
