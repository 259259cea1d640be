/*
 * Describes a project that is at once a folder, a module and a disposable object, adding GUID,
 * open state, web flags, kind, language, build settings, configuration, properties, project file
 * location, flavour checks and module references.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
  public interface IProject : IProjectFolder, IModule, IDisposable {
    /// <summary>
    /// May be null, so callers must check before use.
    /// </summary>
    [CanBeNull] IProjectFile ProjectFile { get; }
    Guid Guid { get; }
    /// <summary>
    /// The only settable member here; every other property is read-only.
    /// </summary>
    bool IsOpened { get; set; }
    bool IsWebProject { get; }
    bool IsWebApplication { get; }
    ProjectKind ProjectKind { get; }
    ProjectLanguage DefaultLanguage { get; }
    
    IBuildSettings BuildSettings { get; }
    IProjectConfiguration ActiveConfiguration { get; }
    IProjectProperties ProjectProperties { get; }

    FileSystemPath ProjectFileLocation { get; }
    bool HasFlavour<T>() where T : IProjectFlavor;

    IEnumerable<IProjectToModuleReference> GetModuleReferences();
  }
}
