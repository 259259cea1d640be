/*
 * Drives the metadata serialization tests: DoOneTest selects the IL reader provider and loads the
 * named assembly. It writes all of the assembly's metadata as indented XML to a .tmp file named
 * after the test, then has Check compare the result under that test name.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using JetBrains.Metadata;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Application.Test;
using NUnit.Framework;

namespace JetBrains.Metadata
{
  public abstract class IlReaderSerializationTestBase : BaseTestNoShell
  {

    protected override void DoOneTest(string testName)
    {
      // Sets the thread culture for the rest of the run, not only for this test, so number and
      // text formatting do not depend on the machine.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

      var actualDataFile = GetTestDataFilePath(testName + ".tmp");

      // Replaces the process-wide default provider, and the new value stays set after this test
      // returns.
      JetBrains.Metadata.Access.MetadataProviderFactory.DefaultProvider = JetBrains.Metadata.Access.ILReader.ILReaderMetadataProvider.Instance;

      SerializeAssemblyMetadata(testName, actualDataFile);

      Check(testName, "differs");
    }

    private void SerializeAssemblyMetadata(string assemblyName, string targetFile)
    {
      // Referenced assemblies are looked up in the test data folder and in the .NET 2.0 framework
      // folder.
      MetadataLoader metadataLoader = new MetadataLoader(new[] { TestDataPath2, new FileSystemPath(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727") });

      IMetadataAssembly metadataAssembly = metadataLoader.LoadFrom(GetTestDataFilePath2(assemblyName), delegate(AssemblyNameInfo ai)
{
  return true;
});
      Assert.IsNotNull(metadataAssembly, "Can't load assembly " + assemblyName);


      XmlDocument document = new XmlDocument();
      AssemblySerializer serializer = new AssemblySerializer(document, metadataAssembly);
      using (CultureCookie.SetInvariantCulture())
        serializer.SerializeAssembly();

      XmlWriterSettings settings = new XmlWriterSettings();
      settings.Indent = true;

      using (StreamWriter textWriter = new StreamWriter(targetFile))
      using (XmlWriter writer = XmlWriter.Create(textWriter, settings))
        document.WriteTo(writer);
    }
  }
}
