using System;
using System.IO;
using System.Reflection;

namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// Text forms of platforms and runtimes as command lines and settings write them:
  /// platforms "MSIL", "x86", "x64" (and "Default"); runtimes "v1.1", "v2.0", "v4.0",
  /// "mono-1.0", "mono-2.0", "mono-4.0" and "ANY". Parsing ignores case and surrounding blanks;
  /// ToString gives back text that parses to the same value.
  /// </summary>
  public static class ParseUtil
  {
    public static PlatformType ParsePlatform(string text)
    {
      var value = Normalize(text);
      switch (value)
      {
        case "":
        case "default":
          return PlatformType.Default;
        case "msil":
        case "anycpu":
        case "any":
          return PlatformType.MSIL;
        case "x86":
        case "win32":
          return PlatformType.X86;
        case "x64":
        case "amd64":
          return PlatformType.X64;
      }
      throw new CommandLineParseException("Unknown platform '" + text + "'. Expected one of MSIL, x86, x64.");
    }

    public static PlatformVersion ParseEnvironment(string text)
    {
      var value = Normalize(text);
      if (value == "" || value == "any" || value == "default")
        return PlatformVersion.Default;

      bool mono = false;
      if (value.StartsWith("mono-"))
      {
        mono = true;
        value = value.Substring("mono-".Length);
      }
      else if (value.StartsWith("mono"))
      {
        mono = true;
        value = value.Substring("mono".Length);
      }
      if (value.StartsWith("v"))
        value = value.Substring(1);

      Version version;
      try
      {
        version = new Version(value.IndexOf('.') < 0 ? value + ".0" : value);
      }
      catch (Exception e)
      {
        throw new CommandLineParseException("Unknown runtime version '" + text + "'. Expected one of v1.1, v2.0, v4.0, mono-1.0, mono-2.0, mono-4.0, ANY.", e);
      }

      // CLR 1.0 and 1.1 are one family, and so are 2.0 to 3.5 (one CLR); 4.x is the last.
      switch (version.Major)
      {
        case 1:
          return mono ? PlatformVersion.MONO_10 : PlatformVersion.VER_10;
        case 2:
        case 3:
          return mono ? PlatformVersion.MONO_20 : PlatformVersion.VER_20;
        case 4:
          return mono ? PlatformVersion.MONO_40 : PlatformVersion.VER_40;
      }
      throw new CommandLineParseException("Unsupported runtime version '" + text + "'.");
    }

    public static string ToString(PlatformType platform)
    {
      switch (platform)
      {
        case PlatformType.MSIL:
          return "MSIL";
        case PlatformType.X86:
          return "x86";
        case PlatformType.X64:
          return "x64";
      }
      return "Default";
    }

    public static string ToString(PlatformVersion version)
    {
      switch (version)
      {
        case PlatformVersion.VER_10:
          return "v1.1";
        case PlatformVersion.VER_20:
          return "v2.0";
        case PlatformVersion.VER_40:
          return "v4.0";
        case PlatformVersion.MONO_10:
          return "mono-1.0";
        case PlatformVersion.MONO_20:
          return "mono-2.0";
        case PlatformVersion.MONO_40:
          return "mono-4.0";
      }
      return "ANY";
    }

    /// <summary>
    /// The full path of an assembly named on a command line, relative to the current directory.
    /// </summary>
    public static string ParseAssembly(string text)
    {
      if (StringUtil.IsNullOrEmpty(text))
        throw new CommandLineParseException("Assembly to run is not specified");
      return Path.GetFullPath(text.Trim());
    }

    public static Assembly LoadAssembly(string path)
    {
      try
      {
        return Assembly.LoadFrom(path);
      }
      catch (Exception e)
      {
        throw new CommandLineParseException("Failed to load assembly " + path + ". " + e.Message, e);
      }
    }

    /// <summary>
    /// The CLR major version a runtime value asks for, 0 for Default.
    /// </summary>
    internal static int MajorVersion(PlatformVersion version)
    {
      switch (version)
      {
        case PlatformVersion.VER_10:
        case PlatformVersion.MONO_10:
          return 1;
        case PlatformVersion.VER_20:
        case PlatformVersion.MONO_20:
          return 2;
        case PlatformVersion.VER_40:
        case PlatformVersion.MONO_40:
          return 4;
      }
      return 0;
    }

    internal static bool IsMono(PlatformVersion version)
    {
      return version == PlatformVersion.MONO_10 || version == PlatformVersion.MONO_20 || version == PlatformVersion.MONO_40;
    }

    private static string Normalize(string text)
    {
      return text == null ? "" : text.Trim().ToLowerInvariant();
    }
  }
}
