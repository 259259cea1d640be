/*
 * Holds a snapshot of an assembly file's disk state and identity, either copied field by field
 * from another IAssemblyFileData or read from the file system and an AssemblyInfoCache. A missing
 * file, or one for which the cache returns no info, keeps a null AssemblyName and an empty Mvid.
 */
using System;
using System.IO;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  internal class AssemblyFileData : IAssemblyFileData
  {
    public FileSystemPath Location { get; private set; }
    public bool IsMissing { get; private set; }
    public DateTime LastWriteTimeUtc { get; private set; }
    public FileAttributes FileAttributes { get; private set; }
    public AssemblyNameInfo AssemblyName { get; private set; }
    public Guid Mvid { get; private set; }

    public AssemblyFileData(IAssemblyFileData other)
    {
      Location = other.Location;
      IsMissing = other.IsMissing;
      LastWriteTimeUtc = other.LastWriteTimeUtc;
      FileAttributes = other.FileAttributes;
      AssemblyName = other.AssemblyName;
      Mvid = other.Mvid;
    }

    public AssemblyFileData(FileSystemPath location, AssemblyInfoCache assemblyInfoCache)
    {
      Location = location;
      var cachedFileSystemData = new CachedFileSystemData(Location);

      IsMissing = !cachedFileSystemData.FileExists;
      LastWriteTimeUtc = cachedFileSystemData.LastWriteTimeUtc;
      FileAttributes = cachedFileSystemData.FileAttributes;
      AssemblyName = null;
      Mvid = Guid.Empty;

      if (!IsMissing)
      {
        FileSystemPath resolvedPath;
        // The resolver callback ignores its arguments and returns this location, so the lookup
        // stays on the given file.
        var assemblyInfo = assemblyInfoCache.GetAssemblyInfo(location.Directory, location.Name, (path, s) => location, out resolvedPath);
        if (assemblyInfo != null)
        {
          AssemblyName = assemblyInfo.AssemblyName;
          Mvid = assemblyInfo.Mvid;
        }
      }
    }
  }
}
