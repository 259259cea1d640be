using System;
using System.IO;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using Xunit;

namespace Metadata.Tests
{
  /// <summary>
  /// Resolves references by name through the search folders a metadata loader is given. Mono's
  /// framework folder holds System 4.0.0.0; its sibling 2.0-api folder holds System 2.0.0.0.
  /// </summary>
  public class DefaultAssemblyResolverTests
  {
    private const string SystemToken = "Culture=neutral, PublicKeyToken=b77a5c561934e089";

    private static readonly string ourFramework = Path.GetDirectoryName(typeof(object).Assembly.Location);
    private static readonly string ourFramework20 = Path.GetFullPath(Path.Combine(ourFramework, "..", "2.0-api"));

    /// <summary>The name of the assembly the reference resolves to, or null.</summary>
    private static AssemblyNameInfo Resolve(string reference, params string[] folders)
    {
      using (var loader = new MetadataLoader(ILReaderMetadataProvider.Instance, Array.ConvertAll(folders, folder => new FileSystemPath(folder))))
      {
        IMetadataAssembly assembly = loader.TryLoad(new AssemblyNameInfo(reference), name => true);
        return assembly == null ? null : assembly.AssemblyName;
      }
    }

    [Fact]
    public void EachReferenceGetsTheClosestVersion()
    {
      Assert.Equal(new Version(2, 0, 0, 0), Resolve("System, Version=2.0.0.0, " + SystemToken, ourFramework, ourFramework20).Version);
      Assert.Equal(new Version(4, 0, 0, 0), Resolve("System, Version=4.0.0.0, " + SystemToken, ourFramework, ourFramework20).Version);
    }

    [Fact]
    public void StrongNameWithoutVersionResolves()
    {
      AssemblyNameInfo system = Resolve("System, " + SystemToken, ourFramework);
      Assert.NotNull(system);
      Assert.Equal(new Version(4, 0, 0, 0), system.Version);
    }
  }
}
