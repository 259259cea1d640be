/*
 * Runs the same metadata serialization check as the 2.0 tests on mscorlib and System.Core, taken
 * from the metadata\Serialize-4.0 test data folder.
 */
using NUnit.Framework;
using JetBrains.Util;

namespace JetBrains.Metadata
{
  [TestFixture]
  public class IlReaderSerialization40Test : IlReaderSerializationTestBase
  {
    protected override string RelativeTestDataPath
    {
      get
      {
        return @"metadata\Serialize-4.0";
      }
    }

    [Test]
    public void TestMscorlib()
    {
      DoOneTest("mscorlib.dll");
    }

    [Test]
    public void TestSystemCore()
    {
      DoOneTest("System.Core.dll");
    }

  }
}
