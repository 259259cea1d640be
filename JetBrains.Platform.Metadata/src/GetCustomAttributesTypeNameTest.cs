/*
 * Checks, for every custom attribute in an assembly loaded with the IL reader, that three sources
 * of the attribute's type name agree. Those sources are the declaring type of the constructor, the
 * entity's parallel CustomAttributesTypeNames array, and a lookup by attribute token through the
 * metadata access. Each test names one assembly file, and the check covers every type along with
 * its events, properties, fields, methods and method parameters.
 */
using JetBrains.Application.Test;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using NUnit.Framework;


namespace JetBrains.Metadata
{
    [TestFixture]
    public class GetCustomAttributesTypeNameTest : BaseTestNoShell
    {
        /// <summary>
        /// Routes each named test assembly to the IL reader provider.
        /// </summary>
        protected override void DoOneTest(string testName)
        {
            TestGetCustomAttributesTypeName(ILReaderMetadataProvider.Instance, testName);
        }

        private void TestGetCustomAttributesTypeName(Access.IMetadataProvider metadataProvider, string assemblyName)
        {
            // Referenced assemblies are resolved from the test data folder and from a fixed .NET
            // Framework 2.0 directory.
            var loader = new MetadataLoader(metadataProvider, TestDataPath2, new FileSystemPath(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727"));
            // The predicate accepts every assembly name.
            IMetadataAssembly assembly = loader.LoadFrom(GetTestDataFilePath2(assemblyName), m => true);
            Logger.Assert(assembly != null, "Can't load assembly " + assemblyName);

            foreach (IMetadataTypeInfo type in assembly.GetTypes())
            {
                CheckGetCustomAttributesTypeName(type);
                foreach(var e in type.GetEvents()) 
                    CheckGetCustomAttributesTypeName(e);
                foreach (var p in type.GetProperties()) 
                    CheckGetCustomAttributesTypeName(p);
                foreach (var f in type.GetFields()) 
                    CheckGetCustomAttributesTypeName(f);
                foreach (var m in type.GetMethods())
                {
                    CheckGetCustomAttributesTypeName(m);
                    foreach(var p in m.Parameters) 
                        CheckGetCustomAttributesTypeName(p);
                }
            }
        }

        private static void CheckGetCustomAttributesTypeName(IMetadataEntity entity)
        {
            IMetadataAssembly assembly = entity.Assembly;
            Assert.IsNotNull(assembly);

            var customAttributes = entity.CustomAttributes;
            // Index i is used for both CustomAttributes and CustomAttributesTypeNames, so the two
            // arrays are expected to be parallel and in the same order.
            for (int i = 0; i < customAttributes.Length; i++)
            {
                var ca = customAttributes[i];
                // Attributes whose constructor did not resolve are skipped, and their type names
                // are not checked.
                if (ca.UsedConstructor != null)
                {
                    var typeName = ca.UsedConstructor.DeclaringType.FullyQualifiedName;
                    Assert.AreEqual(typeName, entity.CustomAttributesTypeNames[i].FullName.ToString(),
                                    "CustomAttributesTypeName inconsistency on " + entity);
                    // This is the third source: the name is read directly from metadata using the
                    // attribute's token.
                    Assert.AreEqual(ca.UsedConstructor.DeclaringType.FullyQualifiedName,
                                    assembly.MetadataAccess.GetCustomAttributeTypeName(ca.Token).FullName.ToString(),
                                    "inconsistency on " + entity);
                }
            }
        }

        protected override string RelativeTestDataPath => @"metadata\Serialize-2.0";

        [Test]
        public void TestDll66Eeb()
        {
            DoOneTest("dll66EEB.dll");              
        }

        [Test]
        public void TestDozingDogsLicensing()
        {
            DoOneTest("DozingDogs_Licensing.dll");
        }

        [Test]
        public void TestMscorlib()
        {
            DoOneTest("mscorlib.dll");
        }

        [Test]
        public void TestMscorlib40()
        {
            // Goes up one level to reach the 4.0 test data next to Serialize-2.0.
            DoOneTest(@"..\Serialize-4.0\mscorlib.dll");
        }

        [Test]
        public void TestOptParam()
        {
            DoOneTest("opt_param.dll");
        }

        [Test]
        public void TestSystemCore()
        {
            DoOneTest("System.Core.dll");
        }

        [Test]
        public void TestSystemCore40()
        {
            DoOneTest(@"..\Serialize-4.0\System.Core.dll");
        }

        [Test]
        public void TestSystemPocketPc()
        {
            DoOneTest("System.PocketPc.dll");
        }
    }
}
