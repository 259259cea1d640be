using System;
using System.IO;
using System.Linq;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using Xunit;

namespace Metadata.Tests
{
  /// <summary>
  /// Reads JetBrains.Container.dll, as this repository builds it, without loading it. The images are
  /// handed to the reader as bytes, and references are found beside the assembly and in the
  /// running framework.
  /// </summary>
  public class MetadataLoaderTests
  {
    private static readonly string ourContainerDll = typeof(JetBrains.Container.ComponentConfiguration).Assembly.Location;

    private sealed class FolderResolver : IAssemblyResolver
    {
      private readonly string[] myFolders =
        {Path.GetDirectoryName(ourContainerDll), Path.GetDirectoryName(typeof(object).Assembly.Location)};

      public IMetadataAccess ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
      {
        assemblyLocation = null;
        string file = myFolders.Select(folder => Path.Combine(folder, name.Name + ".dll")).FirstOrDefault(File.Exists);
        return file == null ? null : ILReaderMetadataProvider.Instance.TryGetFromMemory(File.ReadAllBytes(file));
      }
    }

    [Fact]
    public void ReadsTypeBaseMethodSignatureAndAttributes()
    {
      using (var loader = new MetadataLoader(ILReaderMetadataProvider.Instance, new FolderResolver()))
      {
        IMetadataAccess access = ILReaderMetadataProvider.Instance.TryGetFromMemory(File.ReadAllBytes(ourContainerDll));
        IMetadataAssembly assembly = loader.LoadAssemblyModule(null, access, MetadataToken.Nil, name => true);
        Assert.Equal("JetBrains.Container", assembly.AssemblyName.Name);

        IMetadataTypeInfo type = assembly.GetTypeInfoFromQualifiedName("JetBrains.Container.ComponentIncludeConfiguration");
        Assert.True(type.IsResolved);
        Assert.Equal("JetBrains.Container.ComponentConfiguration", type.Base.Type.FullyQualifiedName);
        Assert.True(type.Base.Type.IsAbstract);
        // The base's base is read from the framework's core library through the resolver.
        IMetadataTypeInfo attribute = type.Base.Type.Base.Type;
        Assert.Equal("System.Attribute", attribute.FullyQualifiedName);
        Assert.True(attribute.IsResolved);

        IMetadataMethod method = type.GetMethods().Single(m => m.Name == "AcceptsConfiguration");
        Assert.True(method.Signature.HasThis);
        Assert.Equal("System.Boolean", method.Signature.ReturnType.FullName);
        Assert.Equal(new[] {"System.String"}, method.Signature.ParameterTypes.Select(t => t.FullName).ToArray());
        Assert.Equal("configuration", method.Parameters.Single().Name);

        // [AttributeUsage(AttributeTargets.Class, Inherited = false)]: the enum argument and the
        // named property are decoded against the framework's AttributeUsageAttribute.
        IMetadataCustomAttribute usage = type.GetCustomAttributes("System.AttributeUsageAttribute").Single();
        Assert.Equal((int) AttributeTargets.Class, usage.ConstructorArguments.Single().Value);
        Assert.Equal("Inherited", usage.InitializedProperties.Single().Property.Name);
        Assert.Equal(false, usage.InitializedProperties.Single().Value.Value);
        Assert.True(type.HasCustomAttribute("JetBrains.Annotations.MeansImplicitUseAttribute"));
      }
    }

    [Fact]
    public void TruncatedImageGivesNoReader()
    {
      // The PE headers are cut off; the provider logs the failure and gives no reader.
      byte[] truncated = File.ReadAllBytes(ourContainerDll).Take(0x100).ToArray();
      Assert.Null(ILReaderMetadataProvider.Instance.TryGetFromMemory(truncated));
    }

    // By name through the search folders a loader is given: Mono's framework folder holds System 4.0.0.0, its sibling
    // 2.0-api folder System 2.0.0.0.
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
