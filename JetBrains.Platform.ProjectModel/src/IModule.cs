/*
 * A project model element that lists its module references and has an optional platform and a
 * display string.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
  public interface IModule : IProjectModelElement {
    ICollection<IModuleToModuleReference> GetReferences();
    [CanBeNull] PlatformID PlatformID { get; }
    string Presentation { get; }
  }
}
