using System;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// A reference from one assembly's metadata to another assembly.
  /// </summary>
  public interface IAssemblyToAssemblyReference : IModuleToAssemblyReference, IDisposable
  {
    new IAssembly OwnerModule { get; }
  }
}
