using System;
using System.IO;
using System.Linq;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Xunit;

namespace Metadata.Tests
{
  /// <summary>
  /// Reads JetBrains.Container.dll, as this repository builds it, without loading it.
  /// </summary>
  public class MetadataLoaderTests
  {
    private static readonly string ourContainerDll = typeof(JetBrains.Container.ComponentConfiguration).Assembly.Location;

    private static MetadataLoader CreateLoader()
    {
      // References resolve beside the assembly and in the running framework (for mscorlib).
      return new MetadataLoader(
        new FileSystemPath(Path.GetDirectoryName(ourContainerDll)),
        new FileSystemPath(Path.GetDirectoryName(typeof(object).Assembly.Location)));
    }

    [Fact]
    public void ReadsTypeBaseMethodSignatureAndAttributes()
    {
      using (MetadataLoader loader = CreateLoader())
      {
        IMetadataAssembly assembly = loader.LoadFrom(new FileSystemPath(ourContainerDll), name => true);
        Assert.Equal("JetBrains.Container", assembly.AssemblyName.Name);

        IMetadataTypeInfo type = assembly.GetTypeInfoFromQualifiedName("JetBrains.Container.ComponentIncludeConfiguration");
        Assert.True(type.IsResolved);
        Assert.True(type.IsPublic);
        Assert.Equal("JetBrains.Container.ComponentConfiguration", type.Base.Type.FullyQualifiedName);
        Assert.True(type.Base.Type.IsAbstract);
        Assert.Equal("System.Attribute", type.Base.Type.Base.Type.FullyQualifiedName);

        IMetadataMethod method = type.GetMethods().Single(m => m.Name == "AcceptsConfiguration");
        Assert.True(method.Signature.HasThis);
        Assert.Equal("System.Boolean", method.Signature.ReturnType.FullName);
        Assert.Equal(new[] {"System.String"}, method.Signature.ParameterTypes.Select(t => t.FullName).ToArray());
        Assert.Equal("configuration", method.Parameters[0].Name);

        // [AttributeUsage(AttributeTargets.Class, Inherited = false)]
        IMetadataCustomAttribute usage = type.GetCustomAttributes("System.AttributeUsageAttribute").Single();
        Assert.Equal((int) AttributeTargets.Class, Convert.ToInt32(usage.ConstructorArguments[0].Value));
        Assert.Equal("Inherited", usage.InitializedProperties.Single().Property.Name);
        Assert.Equal(false, usage.InitializedProperties.Single().Value.Value);
        Assert.True(type.HasCustomAttribute("JetBrains.Annotations.MeansImplicitUseAttribute"));
      }
    }

    [Fact]
    public void TruncatedFileFailsWithFileName()
    {
      string truncated = Path.Combine(Path.GetTempPath(), "Truncated." + Guid.NewGuid().ToString("N") + ".dll");
      File.WriteAllBytes(truncated, File.ReadAllBytes(ourContainerDll).Take(0x100).ToArray());
      try
      {
        using (MetadataLoader loader = CreateLoader())
        {
          var path = new FileSystemPath(truncated);
          // LoadFrom lets the failure through; the provider names the file and keeps the cause.
          Exception e = Assert.Throws<Exception>(() => loader.LoadFrom(path, name => true));
          Assert.Equal("Can't create metadata reader from " + path.Name, e.Message);
          Assert.IsType<EndOfStreamException>(e.InnerException);
          // TryLoadFrom logs it and gives null.
          Assert.Null(loader.TryLoadFrom(path, name => true));
        }
      }
      finally
      {
        File.Delete(truncated);
      }
    }
  }
}
