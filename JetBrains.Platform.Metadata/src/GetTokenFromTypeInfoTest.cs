/*
 * Checks that an assembly's entity presentations map a type info to a metadata token, and that the
 * token resolves back to the same type. SetUp loads 1.dll and 2.dll through one loader that
 * searches the test data folder. TearDown disposes that loader, so each test gets freshly loaded
 * assemblies. Types declared in 1.dll are expected to come back as TypeDef tokens. Types from
 * 2.dll are expected to come back as TypeRef tokens of 1.dll, and a 2.dll type that 1.dll does not
 * refer to as a nil TypeRef. CheckType requests the token and does the round trip for every case
 * except that last one.
 */
using System;
using JetBrains.Metadata;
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
  public class GetTokenFromTypeInfoTest : BaseTestNoShell
  {

    private MetadataAssembly myAssembly1;
    private MetadataAssembly myAssembly2;
    private MetadataLoader myLoader;

    protected override string RelativeTestDataPath
    {
      get
      {
        return @"metadata\GetTokenFromTypeInfo";
      }
    }

    public override void TearDown()
    {
      myAssembly1 = null;
      myAssembly2 = null;
      myLoader.Dispose();
      myLoader = null;
    }

    public override void SetUp()
    {
      myLoader = new MetadataLoader(MetadataProviderFactory.DefaultProvider, new[] { TestDataPath2 });
      myAssembly1 = (MetadataAssembly) myLoader.LoadFrom(GetTestDataFilePath2("1.dll"), Predicate.True<AssemblyNameInfo>);
      myAssembly2 = (MetadataAssembly) myLoader.LoadFrom(GetTestDataFilePath2("2.dll"), Predicate.True<AssemblyNameInfo>);
    }


    [Test]
    public void TypeDefResult()
    {
      CheckType(myAssembly1.GetTypeInfoFromQualifiedName("NS.A", false), MetadataTableId.TypeDef);
    }

    [Test]
    public void TypeDefNestedTypeFromSameAssembly()
    {
      // The '+' separates a nested type from its declaring type, so this asks for BA nested in
      // NS.B.
      CheckType(myAssembly1.GetTypeInfoFromQualifiedName("NS.B+BA", false), MetadataTableId.TypeDef);
    }

    [Test]
    public void NotReferencedType()
    {
      var notReferencedFrom1 = myAssembly2.GetTypeInfoFromQualifiedName("NotReferencedFrom1", false);

      Assert.IsTrue(notReferencedFrom1 is MetadataTypeInfo);

      // The type info belongs to 2.dll, but the token is requested from 1.dll's presentations.
      // With no reference to the type there, the test expects a nil TypeRef token rather than an
      // exception.
      var token2 = myAssembly1.EntityPresentations.GetTokenFromTypeInfo(notReferencedFrom1);
      Assert.IsTrue(token2.IsTypeRef);
      Assert.IsTrue(token2.IsNil);
    }


    [Test]
    public void TypeRefToOrdinalType()
    {
      CheckType(myAssembly2.GetTypeInfoFromQualifiedName("T", false), MetadataTableId.TypeRef);
    }

    [Test]
    public void TypeRefToOrdinalTypeInNamespace()
    {
      CheckType(myAssembly2.GetTypeInfoFromQualifiedName("NS2.T", false), MetadataTableId.TypeRef);
    }

    [Test]
    public void TypeRefToNestedType()
    {
      CheckType(myAssembly2.GetTypeInfoFromQualifiedName("T+TN", false), MetadataTableId.TypeRef);
    }

    [Test]
    public void TypeRefToNestedTypeInNamespace()
    {
      CheckType(myAssembly2.GetTypeInfoFromQualifiedName("NS2.T+TN", false), MetadataTableId.TypeRef);
    }


    private void CheckType(IMetadataTypeInfo typeInfo, MetadataTableId requiredTable)
    {
      Assert.IsTrue(typeInfo is MetadataTypeInfo);
      // Tokens always come from 1.dll's presentations, even for type infos loaded from 2.dll, so
      // the TypeRef cases depend on 1.dll's references into 2.dll.
      var token = myAssembly1.EntityPresentations.GetTokenFromTypeInfo(typeInfo);

      Assert.AreEqual(requiredTable, token.TableId);

      var type = (IMetadataClassType) myAssembly1.GetTypeFromToken(token);
      Assert.AreEqual(typeInfo.FullyQualifiedName, type.FullName);
      Assert.AreEqual(typeInfo.DeclaringAssemblyName, type.Type.DeclaringAssemblyName);
      Assert.AreEqual(typeInfo.Token, type.Type.Token);
    }
  }
}
