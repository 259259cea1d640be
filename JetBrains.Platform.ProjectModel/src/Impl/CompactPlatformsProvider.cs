/*
 * Builds platform descriptions from the detection helper's compact platform definitions and
 * recognizes corlib references that point to them. GetPlatforms converts each
 * LightPlatformDefinition to a PlatformInfo. GetPlatformFoldersPrefixes maps each platform's
 * single folder to its ID. DetectPlatformIdByReferences accepts a corlib reference only when its
 * public key token matches the stored token. PlatformsProviderAttribute, declared at the top, tags
 * this provider class and the others like it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  /// <summary>
  /// Tag for provider classes. BaseTypeRequired limits it to IPlatformsProvider implementations,
  /// and both constructors just forward to ShellComponentAttribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  [BaseTypeRequired(typeof(IPlatformsProvider))]
  [MeansImplicitUse]
  public class PlatformsProviderAttribute : ShellComponentAttribute
  {
    public PlatformsProviderAttribute()
      : base()
    {
    }

    public PlatformsProviderAttribute(ProgramConfigurations programConfigurations)
      : base(programConfigurations)
    {
    }
  }

  [PlatformsProvider]
  public class CompactPlatformsProvider : IPlatformsProvider
  {
    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;

    public CompactPlatformsProvider(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IList<PlatformInfo> GetPlatforms()
    {
      return myFrameworkDetectionHelper.GetCompactPlatforms()
        .Select(p => p.ToPlatformInfo())
        .ToArray();
    }

    public IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms)
    {
      var result = new Dictionary<FileSystemPath, PlatformID>();
      // Platforms are visited in ordinal order of their ID text, so when two share a folder the
      // later ID overwrites the earlier one, whatever the input order. Single throws unless each
      // platform has exactly one folder.
      foreach (var platform in platforms.OrderBy(pi => pi.PlatformID.ToString(), StringComparer.Ordinal))
        result[platform.PlatformFolders.Single()] = platform.PlatformID;
      return result;
    }

    private static readonly byte[] CompactFrameworkPublicToken = new byte[] { 0x96, 0x9d, 0xb8, 0x05, 0x3d, 0x33, 0x22, 0xac };

    public PlatformID DetectPlatformIdByReferences(AssemblyNameInfo corlibReference, AssemblyNameInfo[] otherReferences,
      IList<PlatformInfo> platforms)
    {
      var publicKeyToken = corlibReference.GetPublicKeyToken();

      if (publicKeyToken == null)
        return null;

      // A token of any other value or length means this provider does not handle the reference, so
      // null is returned.
      if (!ArrayUtil.Equals(publicKeyToken, CompactFrameworkPublicToken))
        return null;

      // Only major and minor are kept, so a corlib version of 3.5.7283.0 is searched for as 3.5.
      return FrameworkDetectionUtils.FindPlatform(platforms, FrameworkIdentifier.PocketPC,
        new Version(corlibReference.Version.Major, corlibReference.Version.Minor));
    }
  }

  public class LightPlatformDefinition
  {
    private readonly PlatformID myPlatformID;
    private readonly ICollection<FileSystemPath> myPlatformFolders;
    private readonly IList<FileSystemPath> myAssemblyFolders;

    public LightPlatformDefinition(PlatformID platformID, ICollection<FileSystemPath> platformFolders, IList<FileSystemPath> assemblyFolders)
    {
      myPlatformID = platformID;
      myPlatformFolders = platformFolders;
      myAssemblyFolders = assemblyFolders;
    }

    /// <summary>
    /// Wraps the one folder in a one-element array, so PlatformFolders always holds exactly that
    /// folder.
    /// </summary>
    public LightPlatformDefinition(PlatformID platformID, FileSystemPath platformFolder, IList<FileSystemPath> assemblyFolders)
    {
      myPlatformID = platformID;
      myPlatformFolders = new FileSystemPath[] {platformFolder};
      myAssemblyFolders = assemblyFolders;
    }

    public PlatformID PlatformID
    {
      get { return myPlatformID; }
    }

    public ICollection<FileSystemPath> PlatformFolders
    {
      get { return myPlatformFolders; }
    }

    public IList<FileSystemPath> AssemblyFolders
    {
      get { return myAssemblyFolders; }
    }

    public PlatformInfo ToPlatformInfo()
    {
      // Only the ID, platform folders and assembly folders carry over; the four other path slots
      // are filled with FileSystemPath.Empty.
      return new PlatformInfo(PlatformID, myPlatformFolders, FileSystemPath.Empty, FileSystemPath.Empty, FileSystemPath.Empty, FileSystemPath.Empty, AssemblyFolders);
    }
  }
}
