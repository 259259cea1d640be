using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// An assembly identity of the solution as a module, backed by one or more files.
  /// </summary>
  public interface IAssembly : IModule, IDisposable
  {
    [NotNull] ICollection<IAssemblyFile> GetFiles();
    [CanBeNull] IAssemblyFile FindFileByLocation(FileSystemPath location);
    new ICollection<IAssemblyToAssemblyReference> GetReferences();
    void Dump(TextWriter to);

    bool HasStrongName { get; }
    [NotNull] AssemblyNameInfo AssemblyName { get; }
    Guid Mvid { get; }
    FileSystemPath Location { get; }
    [NotNull] string FullAssemblyName { get; }
    bool IsRetargetable { get; }
    bool IsMscorlib { get; }
    bool IsMissing { get; }
  }
}
