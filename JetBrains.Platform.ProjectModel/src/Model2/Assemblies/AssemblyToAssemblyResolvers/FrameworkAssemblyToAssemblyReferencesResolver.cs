/*
 * Finds assemblies for a reference inside the folders of the source assemblies' platform.
 * GetPlatformInfo chooses the platform, and the framework resolver probes each of its folders
 * through ResolveInDirectory. That method tries each known assembly file extension in turn. It
 * accepts a file only when the cache reports an assembly name equal to the reference, ignoring
 * culture and version.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  public static class AssemblyReferencesResolverUtil
  {
    [CanBeNull]
    public static FileSystemPath ResolveInDirectory(AssemblyNameInfo referenceName, FileSystemPath directory, AssemblyInfoCache assemblyInfoCache, AssemblyNamesInterner interner)
    {
      // Extensions are tried in the order of AssemblyFileExtensionsWithDot, and the first match is
      // returned, so that order decides which file wins when several exist in one directory.
      foreach (string str in AssemblyNameExtensions.AssemblyFileExtensionsWithDot)
      {
        // The reference's simple name plus the extension, such as "System.Xml" with ".dll",
        // interned to share the string instance.
        string fileNameNoExtension = interner.Intern(referenceName.Name + str);
        FileSystemPath fileSystemPath;
        // The lambda builds the probed path as directory combined with the file name, and the
        // cache may also report a resolved path through the out parameter.
        AssemblyNameReader.AssemblyInfo assemblyInfo = assemblyInfoCache.GetAssemblyInfo(directory, fileNameNoExtension, (path, s) => path.Combine(s), out fileSystemPath);
        if (assemblyInfo != null && assemblyInfo.AssemblyName.CompareIgnoreCultureAndVersion(referenceName))
          return fileSystemPath ?? directory.Combine(fileNameNoExtension);
      }
      return null;
    }
    [NotNull]
    public static PlatformInfo GetPlatformInfo(IEnumerable<FileSystemPath> sourceAssemblyFile, AssemblyInfoCache assemblyInfoCache, PlatformManager platformManager)
    {
      // Starts from the default platform. The first source file whose platform differs and is
      // known to the manager replaces it. For files reporting default, then other known, the
      // second file's platform is returned. Unknown platforms are skipped.
      PlatformInfo platformInfo = platformManager.GetDefaultPlatformInfo();
      foreach (FileSystemPath assemblyPath in sourceAssemblyFile)
      {
        PlatformID platformId = assemblyInfoCache.GetPlatformId(assemblyPath);
        if (platformId != platformInfo.PlatformID)
        {
          PlatformInfo platformInfo1 = platformManager.GetPlatformInfo(platformId);
          if (platformInfo1 != null)
            return platformInfo1;
        }
      }
      return platformInfo;
    }
  }
  [SolutionInstanceComponent] 
  public class FrameworkAssemblyToAssemblyReferencesResolver
  {
    private readonly PlatformManager myPlatformManager;
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    private readonly AssemblyNamesInterner myInterner;
    public FrameworkAssemblyToAssemblyReferencesResolver(PlatformManager platformManager, AssemblyInfoCache assemblyInfoCache, AssemblyNamesInterner interner)
    {
      myPlatformManager = platformManager;
      myAssemblyInfoCache = assemblyInfoCache;
      myInterner = interner;
    }
    public IEnumerable<FileSystemPath> ResolveReference(ICollection<FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName)
    {
      PlatformInfo platformInfo = AssemblyReferencesResolverUtil.GetPlatformInfo(sourceAssemblyFile, myAssemblyInfoCache, myPlatformManager);
      LocalList<FileSystemPath> localList = new LocalList<FileSystemPath>();
      // Each folder contributes at most one path, so the result holds between zero and one entry
      // per platform folder, in folder order.
      foreach (FileSystemPath directory in platformInfo.PlatformFolders)
      {
        FileSystemPath fileSystemPath = AssemblyReferencesResolverUtil.ResolveInDirectory(referenceName, directory, myAssemblyInfoCache, myInterner);
        if (fileSystemPath != null)
          localList.Add(fileSystemPath);
      }
      return localList.ResultingList();
    }
  }
}
