using System;
using System.IO;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  /// <summary>
  /// What is known of an assembly file on disk at one moment.
  /// </summary>
  public interface IAssemblyFileData
  {
    FileSystemPath Location { get; }
    bool IsMissing { get; }
    DateTime LastWriteTimeUtc { get; }
    FileAttributes FileAttributes { get; }
    AssemblyNameInfo AssemblyName { get; }
    Guid Mvid { get; }
  }
}
