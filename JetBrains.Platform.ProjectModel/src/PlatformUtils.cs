/*
 * Builds a PlatformID from a project's type GUIDs and finds the Reference Assemblies folder under
 * 32-bit Program Files.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel.impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public static class PlatformUtils
  {
    [NotNull]
    public static PlatformID CreatePlatformId(ICollection<Guid> projectTypeGuids, PlatformID defaultPlatform, [CanBeNull] Version targetFrameworkVersion)
    {
      var profileIdentifier = ProfileIdentifier.Default;
      // A null target version falls back to the default platform's version.
      var version = targetFrameworkVersion ?? defaultPlatform.Version;
      var frameworkIdentifier = defaultPlatform.Identifier;
      // A Metro-style GUID wins outright and ignores the version and all other GUIDs.
      if (projectTypeGuids.Contains(ProjectTypesGuid.MetroStyleAppGuid))
        return NetCoreProvider.NetCorePlatformID;
      if (projectTypeGuids.Contains(ProjectTypesGuid.SilverlightProject))
        frameworkIdentifier = FrameworkIdentifier.Silverlight;
      // Checked after Silverlight, so a project with both GUIDs gets Silverlight with the
      // WindowsPhone profile.
      if (projectTypeGuids.Contains(ProjectTypesGuid.WindowsPhone))
      {
        frameworkIdentifier = FrameworkIdentifier.Silverlight;
        profileIdentifier = ProfileIdentifier.WindowsPhone;
      }
      return new PlatformID(frameworkIdentifier, version, profileIdentifier);
    }

    [NotNull]
    private static FileSystemPath GetProgramFiles86()
    {
      // Uses the ProgramFiles(x86) variable when it parses to a path; otherwise it falls back to
      // the ProgramFiles special folder.
      var path = FileSystemPath.TryParse(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
      if (path.IsEmpty)
        path = Environment.SpecialFolder.ProgramFiles.ToFileSystemPath();

      return path;
    }

    [NotNull]
    public static FileSystemPath GetReferencedAssembliesDir()
    {
      FileSystemPath path = GetProgramFiles86();
      return path.Combine("Reference Assemblies");
    }
  }
}
