using System;

namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// The platform and runtime this process runs under, and whether a request is met by them.
  /// </summary>
  public static class CurrentEnvironment
  {
    public static PlatformType Platform()
    {
      return IntPtr.Size == 8 ? PlatformType.X64 : PlatformType.X86;
    }

    public static PlatformVersion Version()
    {
      var major = Environment.Version.Major;
      var mono = UnderMono();
      if (major <= 1)
        return mono ? PlatformVersion.MONO_10 : PlatformVersion.VER_10;
      if (major < 4)
        return mono ? PlatformVersion.MONO_20 : PlatformVersion.VER_20;
      return mono ? PlatformVersion.MONO_40 : PlatformVersion.VER_40;
    }

    /// <summary>
    /// The Mono runtime defines the type Mono.Runtime, and the .NET Framework does not.
    /// </summary>
    public static bool UnderMono()
    {
      return Type.GetType("Mono.Runtime") != null;
    }

    /// <summary>
    /// A runtime request is met by this runtime or a newer one (a newer CLR runs older
    /// assemblies); a Mono request also needs Mono. A platform request is met when it is Default
    /// or MSIL, or names this process's bitness.
    /// </summary>
    public static bool IsMatched(PlatformVersion version, PlatformType platform)
    {
      return IsVersionMatched(version) && IsPlatformMatched(platform);
    }

    private static bool IsVersionMatched(PlatformVersion version)
    {
      if (version == PlatformVersion.Default)
        return true;
      if (ParseUtil.IsMono(version) && !UnderMono())
        return false;
      return ParseUtil.MajorVersion(version) <= ParseUtil.MajorVersion(Version());
    }

    private static bool IsPlatformMatched(PlatformType platform)
    {
      return platform == PlatformType.Default || platform == PlatformType.MSIL || platform == Platform();
    }
  }
}
