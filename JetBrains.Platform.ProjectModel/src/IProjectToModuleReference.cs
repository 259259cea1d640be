/*
 * A disposable project element referencing a module, with settable copy-local, interop type
 * embedding and alias list options.
 */
using System;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel {
  public interface IProjectToModuleReference : IProjectElement, IModuleToModuleReference, IDisposable {
    bool CopyLocal { get; set; }
    bool EmbedInteropTypes { get; set; }
    string AliasList { get; set; }
  }
}
