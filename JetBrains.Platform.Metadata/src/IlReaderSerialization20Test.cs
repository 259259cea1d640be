/*
 * Runs the shared metadata serialization check from IlReaderSerializationTestBase over a set of
 * assemblies under the metadata\Serialize-2.0 test data folder. Each test passes one file name to
 * DoOneTest, which loads the assembly with the IL reader provider, writes its metadata as XML and
 * compares it with the expected output. The same ProcessRunner program appears as MSIL, x86 and
 * x64 executables, so each platform's image goes through the same path.
 */
using JetBrains.Metadata;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using NUnit.Framework;
using JetBrains.Application.Test;

namespace JetBrains.Metadata
{
  [TestFixture]
  public class IlReaderSerialization20Test : IlReaderSerializationTestBase
  {
    protected override string RelativeTestDataPath
    {
      get
      {
        return @"metadata\Serialize-2.0";
      }
    }

    [Test]
    public void TestDll66EEB()
    {
      DoOneTest("dll66EEB.dll");
    }

    [Test]
    public void Test_BadNestedType()
    {
      DoOneTest("_BadNestedType.dll");
    }

    [Test]
    public void TestOptParam()
    {
      DoOneTest("opt_param.dll");
    }

    [Test]
    public void TestDozingDogsLicensing()
    {
      DoOneTest("DozingDogs_Licensing.dll");
    }

    [Test]
    public void TestSubject()
    {
      DoOneTest("subject.dll");
    }

    [Test]
    public void TestMscorlib()
    {
      DoOneTest("mscorlib.dll");
    }

    [Test]
    public void TestSystemPocketPc()
    {
      DoOneTest("System.PocketPc.dll");
    }

    [Test]
    public void TestSbclient()
    {
      DoOneTest("sbclient.dll");
    }

    [Test]
    public void TestSystemCore()
    {
      DoOneTest("System.Core.dll");
    }

    [Test]
    public void TestRhinoMocks()
    {
      DoOneTest("Rhino.Mocks.dll");
    }

    [Test]
    public void TestProcessRunnerMsil()
    {
      DoOneTest("ProcessRunner.msil.exe");
    }

    [Test]
    public void TestProcessRunnerX86()
    {
      DoOneTest("ProcessRunner.x86.exe");
    }

    [Test]
    public void TestProcessRunnerX64()
    {
      DoOneTest("ProcessRunner.x64.exe");
    }

    [Test]
    public void TestDeployLXLicensingV3()
    {
      DoOneTest("DeployLX.Licensing.v3.dll");
    }
  }
}
