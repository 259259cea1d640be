/*
 * Specifies which tokens EntityPresentations in 1.dll returns for a method, and in what order. The
 * definition comes first if it is local. The MemberRefs through generic type instantiations
 * follow, and each MethodSpec is placed right after the reference it instantiates. Methods from
 * 2.dll yield only the references in 1.dll, or an empty array when the method or its type is
 * unreferenced. Both assemblies are reloaded through a new loader for every test.
 */
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using NUnit.Framework;
using JetBrains.Application.Test;

namespace JetBrains.Metadata
{
    [TestFixture]
    public class GetMethodPresentationsTest : BaseTestNoShell
    {
        /// <summary>
        /// Defined in 1.dll, whose presentations every test queries.
        /// </summary>
        MetadataAssembly myAssembly1;
        /// <summary>
        /// Defined in 2.dll, the source of methods referenced from outside.
        /// </summary>
        MetadataAssembly myAssembly2;

        MetadataLoader myLoader;

        /// <summary>
        /// Releases the assemblies and disposes the loader, so each test gets a fresh one from
        /// SetUp.
        /// </summary>
        public override void TearDown()
        {
            myAssembly1 = null;
            myAssembly2 = null;

            myLoader.Dispose();
            myLoader = null;
        }

        /// <summary>
        /// All assembly names are accepted, and the cast gives access to EntityPresentations and
        /// MetadataAccess.
        /// </summary>
        public override void SetUp()
        {
            myLoader = new MetadataLoader(Access.MetadataProviderFactory.DefaultProvider, TestDataPath2);
            myAssembly1 = (MetadataAssembly)myLoader.LoadFrom(GetTestDataFilePath2("1.dll"), Predicate.True<AssemblyNameInfo>);
            myAssembly2 = (MetadataAssembly)myLoader.LoadFrom(GetTestDataFilePath2("2.dll"), Predicate.True<AssemblyNameInfo>);
        }

        protected override string RelativeTestDataPath => @"metadata\GetMethodPresentations";

        /// <summary>
        /// Two MemberRefs named "YY" are expected, each owned by a TypeSpec that instantiates the
        /// token 1.dll uses for TT`1.
        /// </summary>
        [Test]
        public void MethodRefToInstantiatedType()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("TT`1", false);
            IMetadataMethod meth1 = type.GetMethods()[0];

            var presentations = myAssembly1.EntityPresentations.GetMethodPresentations(meth1);

            Assert.AreEqual(2, presentations.Length);
            var refToken = presentations[0];
            var props = myAssembly1.MetadataAccess.GetMemberReferenceProperties(refToken);

            Assert.IsTrue(refToken.IsMemberRef);
            Assert.AreEqual(props.Name, "YY");
            Assert.IsTrue(MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly1, props.OwnerToken, myAssembly1.EntityPresentations.GetTokenFromTypeInfo(type)));

            refToken = presentations[1];
            props = myAssembly1.MetadataAccess.GetMemberReferenceProperties(refToken);

            Assert.IsTrue(refToken.IsMemberRef);
            Assert.AreEqual(props.Name, "YY");
            Assert.IsTrue(MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly1, props.OwnerToken, myAssembly1.EntityPresentations.GetTokenFromTypeInfo(type)));
        }

        /// <summary>
        /// GetMethods()[0] of the non-generic Isolated.A has no instantiations, so only its
        /// definition token is returned.
        /// </summary>
        [Test]
        public void MethodDef()
        {
            IMetadataTypeInfo type = myAssembly1.GetTypeInfoFromQualifiedName("Isolated.A", false);
            IMetadataMethod method = type.GetMethods()[0];

            var presentations = myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(1, presentations.Length);
            Assert.AreEqual(method.Token, presentations[0]);
        }

        /// <summary>
        /// GetMethods()[1] is the generic method. The expected order is the definition followed by
        /// its MethodSpecs, in the order FindMethodSpecs returns them.
        /// </summary>
        [Test]
        public void MethodDefAndMethodSpecs()
        {
            IMetadataTypeInfo type = myAssembly1.GetTypeInfoFromQualifiedName("Isolated.A", false);
            IMetadataMethod method = type.GetMethods()[1];

            var presentations = myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(3, presentations.Length);
            Assert.AreEqual(method.Token, presentations[0]);
            Assert.AreEqual(myAssembly1.MetadataAccess.FindMethodSpecs(method.Token)[0], presentations[1]);
            Assert.AreEqual(myAssembly1.MetadataAccess.FindMethodSpecs(method.Token)[1], presentations[2]);
        }

        /// <summary>
        /// The expected order is the definition followed by two MemberRefs named "c", each owned by
        /// a TypeSpec of AA`1.
        /// </summary>
        [Test]
        public void MethodDefAndTypeSpecs()
        {
            IMetadataTypeInfo type = myAssembly1.GetTypeInfoFromQualifiedName("Isolated.AA`1", false);
            IMetadataMethod method = type.GetMethods()[0];

            var presentations =  myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(3, presentations.Length);
            Assert.AreEqual(method.Token, presentations[0]);

            var props1 = myAssembly1.MetadataAccess.GetMemberReferenceProperties(presentations[1]);
            Assert.AreEqual(props1.Name, "c");
            Assert.IsTrue(MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly1, props1.OwnerToken, type.Token));

            var props2 = myAssembly1.MetadataAccess.GetMemberReferenceProperties(presentations[2]);
            Assert.AreEqual(props2.Name, "c");
            Assert.IsTrue(MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly1, props2.OwnerToken, type.Token));
        }

        /// <summary>
        /// Worked case: AAA`1 has 3 type presentations, namely the definition and two TypeSpecs.
        /// Each TypeSpec has 2 MemberRefs, and the second MemberRef of each has 1 MethodSpec. The
        /// method therefore has 5 presentations: definition, ref1, spec1, ref2, spec2.
        /// </summary>
        [Test]
        public void MethodDefAndTypeSpecsAndMethodSpecs()
        {
            IMetadataTypeInfo type = myAssembly1.GetTypeInfoFromQualifiedName("Isolated.AAA`1", false);
            IMetadataMethod method = type.GetMethods()[0];

            var presentationsOfTypes = myAssembly1.EntityPresentations.GetTypePresentations(type);

            Assert.AreEqual(3, presentationsOfTypes.Length);
            Assert.AreEqual(type.Token, presentationsOfTypes[0]);

            var token1 = myAssembly1.MetadataAccess.FindMemberRefs(presentationsOfTypes[1]);
            var token2 = myAssembly1.MetadataAccess.FindMemberRefs(presentationsOfTypes[2]);
            Assert.AreEqual(2, token1.Length);
            Assert.AreEqual(2, token2.Length);

            var methodSpecs1 = myAssembly1.MetadataAccess.FindMethodSpecs(token1[1]);
            var methodSpecs2 = myAssembly1.MetadataAccess.FindMethodSpecs(token2[1]);
            Assert.AreEqual(1, methodSpecs1.Length);
            Assert.AreEqual(1, methodSpecs2.Length);

            // Each MethodSpec must come directly after the MemberRef it instantiates, not grouped
            // at the end.
            var presentations =  myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(5, presentations.Length);
            Assert.AreEqual(method.Token, presentations[0]);
            Assert.AreEqual(token1[1], presentations[1]);
            Assert.AreEqual(methodSpecs1[0], presentations[2]);
            
            Assert.AreEqual(token2[1], presentations[3]);
            Assert.AreEqual(methodSpecs2[0], presentations[4]);
        }

        /// <summary>
        /// The method is in 2.dll and 1.dll has no reference to it, so the result is empty.
        /// </summary>
        [Test]
        public void NoRefsToMethod()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("NoRefsToMethod", false);
            IMetadataMethod method = type.GetMethods()[0];

            var presentations = myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(0, presentations.Length);
        }

        /// <summary>
        /// 1.dll does not reference the declaring type, so no presentations exist.
        /// </summary>
        [Test]
        public void NoRefsToType()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("NoRefsToType", false);
            IMetadataMethod method = type.GetMethods()[0];

            var presentations = myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(0, presentations.Length);
        }

        /// <summary>
        /// A single MemberRef named "KK" is expected, owned by the token that 1.dll uses for type
        /// ZZ.
        /// </summary>
        [Test]
        public void SimpleMethodRef()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("ZZ", false);
            IMetadataMethod method = type.GetMethods()[0];

            var presentations = myAssembly1.EntityPresentations.GetMethodPresentations(method);

            Assert.AreEqual(1, presentations.Length);
            var refToken = presentations[0];
            var props = myAssembly1.MetadataAccess.GetMemberReferenceProperties(refToken);

            Assert.IsTrue(refToken.IsMemberRef);
            Assert.AreEqual(props.Name, "KK");
            Assert.AreEqual(props.OwnerToken, myAssembly1.EntityPresentations.GetTokenFromTypeInfo(type));
        }
    }
}
