/*
 * Tests JetBrains.SyneLio.Utils helpers. They cover a command-line join and split round trip,
 * runtime version parsing and matching against the running process, and wildcard file search below
 * the working directory of a fake IAgentUtil. The last test reads the CLI header of an assembly
 * file.
 */
using System;
using System.IO;
using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.PE;
using JetBrains.SyneLio.Utils.Runtime;
using Xunit;

namespace Agent.Tests
{
  public class UtilsTests
  {
    [Fact]
    public void JoinedCommandLineSplitsBackIntoTheSameArguments()
    {
      var args = new[] {"plain", "with space", "", "quote\"inside", "c:\\dir\\", "c:\\dir with space\\", "back\\\\slash"};
      var line = CommandLineHelper.Join(args);
      // Arguments with spaces, and the empty one, are quoted, and an inner quote becomes \". A
      // trailing backslash is doubled only inside quotes, so it does not escape the closing quote,
      // while c:\dir\ and back\\slash stay as they are.
      Assert.Equal("plain \"with space\" \"\" \"quote\\\"inside\" c:\\dir\\ \"c:\\dir with space\\\\\" back\\\\slash", line);
      Assert.Equal(args, CommandLineHelper.SplitCommandLine(line));
    }

    [Fact]
    public void RuntimeRequestsAreMetByThisOrANewerRuntime()
    {
      Assert.Equal(PlatformVersion.MONO_40, ParseUtil.ParseEnvironment(ParseUtil.ToString(PlatformVersion.MONO_40)));
      // 3.5 maps to VER_20 because it runs on the 2.0 runtime, and an unknown version throws.
      Assert.Equal(PlatformVersion.VER_20, ParseUtil.ParseEnvironment("v3.5"));
      Assert.Throws<CommandLineParseException>(() => ParseUtil.ParseEnvironment("v9.x"));

      Assert.True(CurrentEnvironment.IsMatched(PlatformVersion.VER_10, PlatformType.MSIL));
      Assert.True(CurrentEnvironment.IsMatched(PlatformVersion.VER_40, PlatformType.Default));
      // A Mono 2.0 request is met only when running under Mono, and a bitness other than the
      // current one is never met.
      Assert.Equal(CurrentEnvironment.UnderMono(), CurrentEnvironment.IsMatched(PlatformVersion.MONO_20, PlatformType.MSIL));
      var other = CurrentEnvironment.Platform() == PlatformType.X64 ? PlatformType.X86 : PlatformType.X64;
      Assert.False(CurrentEnvironment.IsMatched(PlatformVersion.Default, other));
    }

    private class Agent : JetBrains.BuildServer.CommonLoggers.IAgentUtil
    {
      public string WorkingDirectory { get; set; }
      public string CheckoutDirectory { get { return WorkingDirectory; } }
      public string GetBuildParameter(string key) { return null; }
      public string GetConfigParameter(string key) { return null; }
      public string GetRunnerParameter(string key) { return null; }
    }

    [Fact]
    public void WildcardsFindFilesBelowTheWorkingDirectory()
    {
      var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      foreach (var file in new[] {"a.dll", "bin/b.dll", "bin/obj/c.dll", "bin/b.pdb", "test/t.dll"})
      {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
        File.WriteAllText(Path.Combine(dir, file), "");
      }
      try
      {
        var found = new DirectoryWildcardResolver(new Agent {WorkingDirectory = dir})
          .FindFiles(new[] {"**/*.dll", "bin/?.pdb"}, new[] {"bin/obj/**", "test\\*.dll"});
        Assert.Equal(new[] {"a.dll", "bin/b.dll", "bin/b.pdb"},
                     Array.ConvertAll(found, f => f.Substring(dir.Length + 1).Replace('\\', '/')));
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void PEReaderFindsTheRuntimeInTheCliHeader()
    {
      var info = PEReader.ReadRuntimeInfo(AssemblyHelper.GetAssemblyPath(typeof (ServiceMessage).Assembly));
      Assert.Equal("v4.0.30319", info.MetadataVersion);
      Assert.Equal(PlatformType.MSIL, info.Platform);

      // The file starts with MZ but has no PE header behind it, so it must not count as managed.
      var text = Path.GetTempFileName();
      File.WriteAllText(text, "MZ but not a program");
      Assert.False(PEReader.IsManagedAssembly(text));
      File.Delete(text);
    }
  }
}
