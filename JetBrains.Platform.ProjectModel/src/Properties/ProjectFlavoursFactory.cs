using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Properties.Flavours;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// Maps the project type guids a project carries to the flavours the model knows.
  /// </summary>
  [ShellComponent]
  public class ProjectFlavoursFactory
  {
    private static readonly Guid ourWebApplicationGuid = new Guid("{349C5851-65DF-11DA-9384-00065B846F21}");
    private static readonly Guid ourSharepointWorkflowGuid = new Guid("{F8810EC1-6754-47FC-A15F-DFABD2E3FA90}");
    private static readonly Guid ourBizTalkGuid = new Guid("{EF7E3281-CD33-11D4-8326-00C04FA0CE8D}");

    private readonly Dictionary<Guid, IProjectFlavor> myFlavours = new Dictionary<Guid, IProjectFlavor>
      {
        {ourWebApplicationGuid, new WebApplicationFlavorBase()},
        {ourSharepointWorkflowGuid, new SharepointWorkflowFlavorBase()},
        {ourBizTalkGuid, new BizTalkProjectFlavor()},
        {ProjectTypesGuid.MetroStyleAppGuid, new MetroStyleAppFlavor()},
      };

    /// <summary>
    /// The flavour of the project type guid; null when the guid names no known flavour (e.g. a
    /// language guid).
    /// </summary>
    [CanBeNull]
    public IProjectFlavor GetFlavourbyId(Guid projectTypeGuid)
    {
      IProjectFlavor flavour;
      return myFlavours.TryGetValue(projectTypeGuid, out flavour) ? flavour : null;
    }
  }
}
