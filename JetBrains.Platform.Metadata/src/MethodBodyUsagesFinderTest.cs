/*
 * Checks the usages finder on framework assemblies. For a chosen method or field, it lists the
 * methods the finder reports as using it, one section per assembly searched, and compares that
 * list with an expected file. Assemblies are loaded by name through one loader that searches the
 * shared standard assemblies folder relative to the test data. GetMethod and GetField pick the
 * target from mscorlib. RunFinderAndCheck writes the sorted results to a .tmp file, and Check
 * compares it under the test name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.Test;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using NUnit.Framework;           

namespace JetBrains.Metadata
{
  [TestFixture]
  public class MethodBodyUsagesFinderTest : BaseTestNoShell
  {
    private MetadataLoader myLoader;

    public override void SetUp()
    {
      base.SetUp();
      // Three levels up from this fixture's test data folder into assemblies\standard, where
      // mscorlib and system are looked up.
      var referenceFolder = TestDataPath2.Combine(@"..\..\..\assemblies\standard");
      myLoader = new MetadataLoader(new[] { referenceFolder });
    }

    public override void TearDown()
    {
      myLoader = null;
      base.TearDown();
    }

    protected override string RelativeTestDataPath
    {
      get
      {
        return @"metadata\MethodBodyUsagesFinder";
      }
    }

    private void RunFindMethodUsages(string testName, IMetadataMethod what, params IMetadataAssembly[] searchIn)
    {
      // Method and field searches share RunFinderAndCheck; only the FindUsagesOf overload differs,
      // and the entity's ToString text goes into each header.
      RunFinderAndCheck(testName, searchIn, asm => asm.CreateUsagesFinder().FindUsagesOf(what), what.ToString());
    }

    private void RunFindFieldUsages(string testName, IMetadataField what, params IMetadataAssembly[] searchIn)
    {
      RunFinderAndCheck(testName, searchIn, asm => asm.CreateUsagesFinder().FindUsagesOf(what), what.ToString());
    }

    private void RunFinderAndCheck(
      string testName, 
      IEnumerable<IMetadataAssembly> searchIn, 
      Func<IMetadataAssembly, IEnumerable<IMetadataMethod>> finder, 
      string entityDescription)
    {
      using (var tw = new StreamWriter(GetTestDataFilePath(testName + ".tmp")))
      {
        // Assemblies are written in the order given, each under its own header, so these tests
        // list mscorlib before system.
        foreach (IMetadataAssembly asm in searchIn)
        {
          tw.WriteLine("*** references to {0} in {1}", entityDescription, asm.AssemblyName.Name);
          var usages = finder(asm);
          var lines = from x in usages select string.Format(" - {0}", x);
          var sortedLines = lines.ToArray();
          // Sorting makes the output independent of the order in which the finder returns usages.
          Array.Sort(sortedLines);
          CollectionUtil.ForEach(sortedLines, tw.WriteLine);
        }
      }
      Check(testName, "content differs");
    }

    #region Utilities

    private IMetadataAssembly Mscorlib
    {
      // Each access calls GetAssembly, and so TryLoad, again; the assert there fails the test if
      // the name cannot be resolved.
      get
      {
        return GetAssembly("mscorlib");
      }
    }

    private IMetadataAssembly System
    {
      get
      {
        return GetAssembly("system");
      }
    }

    private IMetadataAssembly GetAssembly(string name)
    {
      var asm = myLoader.TryLoad(new AssemblyNameInfo(name), Predicate.True<AssemblyNameInfo>);
      Assert.IsNotNull(asm, "Can't load " + name);
      return asm;
    }

    private static IMetadataMethod GetMethod(
      IMetadataAssembly asm,
      string typeFqn,
      string methodName,
      int numParameters,
      int numGenericArgs)
    {
      var type = asm.GetTypeInfoFromQualifiedName(typeFqn, false);
      // Overloads are told apart only by name, parameter count and generic argument count, and
      // exactly one must match. For example, BinarySearch with 5 parameters and 1 generic argument
      // selects the generic Array.BinarySearch<T>(T[], int, int, T, IComparer<T>).
      var methods = type.GetMethods()
          .Where(x =>
            x.Name == methodName
            && x.Parameters.Length == numParameters
            && x.GenericArguments.Length == numGenericArgs)
          .ToArray();
      Assert.AreEqual(
        1,
        methods.Length,
        "Can't find method {0} in {1} assembly {2} parameters {3} gargs {4}",
        methodName, typeFqn, asm.AssemblyName.Name, numParameters, numGenericArgs);
      return methods.First();
    }

    private static IMetadataField GetField(IMetadataAssembly asm, string typeFqn, string fieldName)
    {
      var type = asm.GetTypeInfoFromQualifiedName(typeFqn, false);
      // Takes the first field with that name; a missing field fails the assert instead of
      // returning null.
      var field = type.GetFields().FirstOrDefault(x => x.Name == fieldName);
      Assert.IsNotNull(field, "Can't find field {0} in {1} assembly {2}", fieldName, typeFqn, asm.AssemblyName.Name);
      return field; 
    }

    #endregion

    #region Test methods

    [Test]
    public void SystemArray_GetRank()
    {
      RunFindMethodUsages(
        "SystemArray_GetRank",
        GetMethod(Mscorlib, "System.Array", "get_Rank", 0, 0),
        Mscorlib, System);
    }

    [Test]
    public void SystemCollectionsIList_Clear()
    {
      RunFindMethodUsages(
        "SystemCollectionsIList_Clear",
        GetMethod(Mscorlib, "System.Collections.IList", "Clear", 0, 0),
        Mscorlib, System);
    }

    [Test]
    public void SystemCollectionsGenericIEqualityComparer_GetHashCode()
    {
      RunFindMethodUsages(
        "SystemCollectionsGenericIEqualityComparer_GetHashCode",
        GetMethod(Mscorlib, "System.Collections.Generic.IEqualityComparer`1", "GetHashCode", 1, 0),
        Mscorlib, System);
    }

    [Test]
    public void SystemCollectionsGenericKeyValuePair_ctor()
    {
      RunFindMethodUsages(
        "SystemCollectionsGenericKeyValuePair_ctor",
        GetMethod(Mscorlib, "System.Collections.Generic.KeyValuePair`2", ".ctor", 2, 0),
        Mscorlib, System);
    }

    [Test]
    public void SystemArray_BinarySearch()
    {
      RunFindMethodUsages(
        "SystemArray_BinarySearch",
        GetMethod(Mscorlib, "System.Array", "BinarySearch", 5, 1),
        Mscorlib, System);
    }

    [Test]
    public void SystemIoStream_Flush()
    {
      RunFindMethodUsages(
        "SystemIoStream_Flush",
        GetMethod(Mscorlib, "System.IO.Stream", "Flush", 0, 0),
        Mscorlib, System);
    }

    [Test]
    public void SystemIoStreamReader_isBlocked()
    {
      RunFindFieldUsages(
        "SystemIoStreamReader_isBlocked",
        GetField(Mscorlib, "System.IO.StreamReader", "_isBlocked"),
        Mscorlib, System);
    }

    #endregion
  }
}
