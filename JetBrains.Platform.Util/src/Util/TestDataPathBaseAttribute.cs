/*
 * Assembly attribute, allowed more than once, that stores a test data path given at construction
 * and exposes it read-only.
 */
using System;

namespace JetBrains.Util
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class TestDataPathBaseAttribute : Attribute
  {
    readonly string myTestDataPath;


    public TestDataPathBaseAttribute(string testDataPath)
    {
      myTestDataPath = testDataPath;
    }

    public string TestDataPath
    {
      get { return myTestDataPath; }
    }
  }
}
