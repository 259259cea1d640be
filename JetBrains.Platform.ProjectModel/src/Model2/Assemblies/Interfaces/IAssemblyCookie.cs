using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// Keeps an assembly file alive for its holder until disposed.
  /// </summary>
  public interface IAssemblyCookie : IDisposable
  {
    [NotNull] IAssemblyFile AssemblyFile { get; }
    IAssembly Assembly { get; }
    [NotNull] string HolderId { get; }
  }
}
