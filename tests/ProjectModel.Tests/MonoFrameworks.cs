using System;
using System.IO;
using JetBrains.ProjectModel.impl;
using JetBrains.Util;

namespace ProjectModel.Tests
{
  /// <summary>
  /// Where the .NET Framework is on this machine, for the platform's framework detection (which the program lets be
  /// pointed at another source through SwitchingFrameworkLocationHelper.Helper). The system helper reads the Windows
  /// registry's setup keys, which Mono does not have; Mono's 4.x runtime (the folder of the running mscorlib) stands
  /// for .NET Framework 4.0, with its assemblies beside it. Everything else is the system helper's.
  /// </summary>
  public class MonoFrameworks : SystemFrameworkLocationHelper
  {
    private static readonly FileSystemPath ourRuntimeFolder = new FileSystemPath(Path.GetDirectoryName(typeof(object).Assembly.Location));

    public override Version[] EnumerateInstalledNetFrameworks()
    {
      return new[] { new Version(4, 0) };
    }

    public override FileSystemPath GetNetFrameworkDirectory(Version version)
    {
      return version.Major == 4 ? ourRuntimeFolder : null;
    }

    public override FileSystemPath[] GetNetFrameworkAssemblyFolders(Version version)
    {
      return EmptyArray<FileSystemPath>.Instance;
    }

    public override FileSystemPath[] GetNetFrameworkGlobalAssemblyFolders()
    {
      return EmptyArray<FileSystemPath>.Instance;
    }
  }
}
