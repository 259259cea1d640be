/*
 * Reads the IL body of every method in a test assembly and writes all of them to one XML file.
 * Check then compares that file with an expected .methodbody.xml file. Bodies come from a reader
 * created by the loaded assembly, and MethodBodySerializer turns each one into a body element.
 * This file wraps each body element with the declaring type, the method name and both tokens.
 * Tests run either on single assemblies or on every DLL in a folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using JetBrains.Metadata;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Application.Test;
using NUnit.Framework;

namespace JetBrains.Metadata
{
  [TestFixture]
  public class MethodBodyReaderTest : BaseTestNoShell
  {
    protected override void DoOneTest(string testName)
    {
      var expectedFile = testName + ".methodbody.xml";
      var actualDataFile = GetTestDataFilePath(expectedFile + ".tmp");

      SerializeAssemblyMethodBodies(testName, actualDataFile);

      Check(expectedFile, "content differs");
    }

    private void SerializeAssemblyMethodBodies(string assemblyName, string targetFile)
    {
      var assemblyPath = GetTestDataFilePath2(assemblyName);

      // References are resolved from the assembly's own folder and from the folder of the runtime
      // executing the tests.
      MetadataLoader metadataLoader = new MetadataLoader(new[] {
        assemblyPath.Directory, 
        new FileSystemPath(RuntimeEnvironment.GetRuntimeDirectory()) });

      var metadataAssembly = metadataLoader.LoadFrom(assemblyPath, Predicate.True<AssemblyNameInfo>);
      
      Logger.Assert(metadataAssembly != null, "Can't load assembly from " + assemblyPath);

      var document = new XmlDocument();
      var serializer = new MethodBodySerializer(document);

      var elRoot = document.CreateElement("root");

      using (var methodBodyReader = metadataAssembly.CreateMethodBodyReader())
      using (CultureCookie.SetInvariantCulture())
        foreach (var type in metadataAssembly.GetTypes())
          foreach (var method in type.GetMethods())
          {
            var body = methodBodyReader.GetMethodBody(method);
            // Methods whose body comes back as null get no element, so they are absent from the
            // output.
            if (body != null)
            {
              var elMethod = document.CreateElement("method");
              elMethod.SetAttribute("type", type.FullyQualifiedName);
              elMethod.SetAttribute("name", method.Name);
              elMethod.SetAttribute("methodToken", method.Token.ToString());
              elMethod.SetAttribute("typeToken", type.Token.ToString());

              elMethod.AppendChild(serializer.SerializeMethodBody(body));

              elRoot.AppendChild(elMethod);
            }
          }

      // The root is attached only after every method element has been added; the elements are
      // built detached and written out once.
      document.AppendChild(elRoot);

      XmlWriterSettings settings = new XmlWriterSettings();
      settings.Indent = true;

      using (StreamWriter textWriter = new StreamWriter(targetFile))
      using (XmlWriter writer = XmlWriter.Create(textWriter, settings))
        document.WriteTo(writer);
    }

    protected override string RelativeTestDataPath
    {
      get
      {
        return @"metadata";
      }
    }

    private void DoTestsFromDirectory(string dir, Func<string, bool> filter)
    {
      // GetFiles searches only the top folder and returns full paths, so the filter and DoOneTest
      // both receive full paths.
      string[] files = Directory.GetFiles(TestDataPath2.Combine(dir).FullPath, "*.dll");
      Logger.Assert(files.Length > 0, "Couldn't find test files");
      foreach (string file in files)
        if (filter(file))
        {
          Console.WriteLine("* {0}", file);
          DoOneTest(file);
        }
    }

    [Test]
    public void TestBunch()
    {
      // The filter tests the whole path, so any file whose path contains IKVM.OpenJDK is skipped.
      DoTestsFromDirectory("bunch", x => !x.Contains("IKVM.OpenJDK"));
    }

    [Test]
    public void TestMscorlib()
    {
      DoOneTest(@"Serialize-2.0\mscorlib.dll");
    }

    [Test]
    public void TestSmoke()
    {
      DoOneTest(@"Serialize-2.0\smoke.dll");
    }
  }
}
