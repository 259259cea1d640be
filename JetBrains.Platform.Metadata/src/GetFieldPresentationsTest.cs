/*
 * Specifies which tokens EntityPresentations in 1.dll returns for a field, meaning the field
 * definition and the member references that point to it. A field defined in 1.dll yields its own
 * definition token first, followed by references made through generic instantiations. A field
 * defined in 2.dll yields only the MemberRefs that 1.dll contains, or nothing when 1.dll does not
 * reference the field or its type. Both assemblies are loaded through a fresh loader for each
 * test.
 */
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using NUnit.Framework;
using JetBrains.Application.Test;

namespace JetBrains.Metadata
{
    [TestFixture]
    public class GetFieldPresentationsTest : BaseTestNoShell
    {
        /// <summary>
        /// Defined in 1.dll, which is also the assembly whose presentations are queried.
        /// </summary>
        MetadataAssembly myAssembly1;
        /// <summary>
        /// Defined in 2.dll; it supplies fields from outside 1.dll.
        /// </summary>
        MetadataAssembly myAssembly2;

        MetadataLoader myLoader;

        protected override string RelativeTestDataPath => @"metadata\GetFieldPresentations";

        /// <summary>
        /// Drops both assemblies and disposes the loader, so the next SetUp starts with a fresh
        /// loader.
        /// </summary>
        public override void TearDown()
        {
            myAssembly1 = null;
            myAssembly2 = null;

            myLoader.Dispose();
            myLoader = null;
        }

        /// <summary>
        /// Any assembly name is accepted, and the results are cast to MetadataAssembly so that
        /// EntityPresentations is available.
        /// </summary>
        public override void SetUp()
        {
            myLoader = new MetadataLoader(Access.MetadataProviderFactory.DefaultProvider, TestDataPath2);
            myAssembly1 = (MetadataAssembly)myLoader.LoadFrom(GetTestDataFilePath2("1.dll"), Predicate.True<AssemblyNameInfo>);
            myAssembly2 = (MetadataAssembly)myLoader.LoadFrom(GetTestDataFilePath2("2.dll"), Predicate.True<AssemblyNameInfo>);
        }

        /// <summary>
        /// A field in a non-generic type in 1.dll, with one expected token, which is its own
        /// definition.
        /// </summary>
        [Test]
        public void FieldDef()
        {
            IMetadataTypeInfo type = myAssembly1.GetTypeInfoFromQualifiedName("Isolated.A", false);
            IMetadataField field = type.GetFields()[0];

            var presentations = myAssembly1.EntityPresentations.GetFieldPresentations(field);

            Assert.AreEqual(1, presentations.Length);
            Assert.AreEqual(field.Token, presentations[0]);
        }

        /// <summary>
        /// For the generic AA`1 the expected tokens are the definition followed by two MemberRefs
        /// named "a". Each MemberRef is owned by a TypeSpec that instantiates AA`1.
        /// </summary>
        [Test]
        public void FieldDefAndTypeSpecs()
        {
            IMetadataTypeInfo type = myAssembly1.GetTypeInfoFromQualifiedName("Isolated.AA`1", false);
            IMetadataField field = type.GetFields()[0];

            var presentations = myAssembly1.EntityPresentations.GetFieldPresentations(field);

            Assert.AreEqual(3, presentations.Length);
            Assert.AreEqual(field.Token, presentations[0]);

            var props1 = myAssembly1.MetadataAccess.GetMemberReferenceProperties(presentations[1]);
            Assert.AreEqual(props1.Name, "a");
            Assert.IsTrue(MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly1, props1.OwnerToken, type.Token));

            var props2 = myAssembly1.MetadataAccess.GetMemberReferenceProperties(presentations[2]);
            Assert.AreEqual(props2.Name, "a");
            Assert.IsTrue(MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly1, props2.OwnerToken, type.Token));
        }

        /// <summary>
        /// The field belongs to 2.dll and 1.dll never references it, so the result is empty, with
        /// not even a definition token.
        /// </summary>
        [Test]
        public void NoRefsToField()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("NoRefsToField", false);
            IMetadataField field = type.GetFields()[0];

            var presentations = myAssembly1.EntityPresentations.GetFieldPresentations(field);

            Assert.AreEqual(0, presentations.Length);
        }

        /// <summary>
        /// 1.dll does not reference the declaring type at all, so no presentations exist.
        /// </summary>
        [Test]
        public void NoRefsToType()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("NoRefsToType", false);
            IMetadataField field = type.GetFields()[0];

            var presentations = myAssembly1.EntityPresentations.GetFieldPresentations(field);

            Assert.AreEqual(0, presentations.Length);
        }

        /// <summary>
        /// The one MemberRef found is named "KK" and is owned by the token that 1.dll uses for type
        /// ZZ, as obtained from GetTokenFromTypeInfo.
        /// </summary>
        [Test]
        public void SimpleFieldRef()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("ZZ", false);
            IMetadataField field = type.GetFields()[0];

            var presentations = myAssembly1.EntityPresentations.GetFieldPresentations(field);

            Assert.AreEqual(1, presentations.Length);
            var refToken = presentations[0];
            var props = myAssembly1.MetadataAccess.GetMemberReferenceProperties(refToken);

            Assert.IsTrue(refToken.IsMemberRef);
            Assert.AreEqual(props.Name, "KK");
            Assert.AreEqual(props.OwnerToken, myAssembly1.EntityPresentations.GetTokenFromTypeInfo(type));
        }

        /// <summary>
        /// References through instantiations of TT`1 yield two MemberRefs named "YY". Their owner
        /// tokens are TypeSpecs over the token that 1.dll uses for TT`1.
        /// </summary>
        [Test]
        public void FieldRefToInstantiatedType()
        {
            IMetadataTypeInfo type = myAssembly2.GetTypeInfoFromQualifiedName("TT`1", false);
            IMetadataField field = type.GetFields()[0];

            var presentations = myAssembly1.EntityPresentations.GetFieldPresentations(field);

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
    }
}
