using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;

namespace JetBrains.ProjectModel.model2.Assemblies.Interfaces
{
  /// <summary>
  /// Creates (or finds) the assembly file for a resolved reference and takes a cookie on it.
  /// </summary>
  public interface IAssemblyFactory
  {
    [NotNull] IAssemblyCookie AddRef([NotNull] AssemblyReferenceResolveResult resolveResult, [NotNull] string holderId, PlatformID platformID);
  }
}
