using System;
using System.IO;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// One file on disk that holds an assembly of the solution.
  /// </summary>
  public interface IAssemblyFile : IProjectModelElement, IAssemblyFileData, IDisposable
  {
    IAssembly Assembly { get; }
    IAssemblyFileData Data { get; set; }
  }
}
