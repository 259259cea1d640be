/*
 * Exposes every assembly and assembly file the solution holds. Files are kept through cookies that
 * AddRef creates for a named holder, and all cookies are listed in Cookies.
 */
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// All assemblies and assembly files the solution holds, with the cookies that keep them.
  /// </summary>
  public interface IAssemblyCollection
  {
    IList<IAssemblyCookie> Cookies { get; }
    int Timestamp { get; }
    Lifetime Lifetime { get; }
    IProjectModelBatchChangeManager BatchChangeManager { get; }

    /// <summary>
    /// The holder id is recorded on the returned cookie, which IAssemblyCookie describes as keeping
    /// the file alive until disposed.
    /// </summary>
    IAssemblyCookie AddRef(IAssemblyFile assemblyFile, string holderId);
    void Dump(TextWriter writer);
    [NotNull] IList<IAssembly> GetAllAssemblies();
    bool ContainsAssembly(IAssembly assembly);
    [NotNull] ICollection<IAssemblyFile> GetAllAssemblyFiles();
    /// <summary>
    /// May return null when the collection holds no file at that path.
    /// </summary>
    [CanBeNull] IAssemblyFile GetFileByLocation(FileSystemPath path);
  }
}
