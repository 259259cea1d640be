/*
 * Checks that MetadataSpecificTypeNameParser turns CLR type-name strings into metadata type
 * objects, and that their AssemblyQualifiedName renders the name back. Every test builds a parser
 * over one input string and calls Parse once. The name provider resolves nothing: it wraps the
 * type name and the optional assembly name in an UnresolvedTypeInfo, so the results depend only on
 * the parser and not on loaded assemblies. Cases cover plain, assembly-qualified, generic,
 * pointer, by-reference, array and escaped names, plus names taken from
 * typeof(...).AssemblyQualifiedName in the running runtime. Where an expected string differs from
 * its input, it shows the parser's normalization, such as a space after commas between generic
 * arguments.
 */
using System;
using System.Collections.Generic;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;

using NUnit.Framework;

namespace JetBrains.Metadata
{
  [TestFixture]
  public class TypeNameParserTest
  {
    /// <summary>
    /// Name provider shared by every test; it does no lookup, so each parsed structure is observed
    /// on its own, without any real metadata behind it.
    /// </summary>
    class UnresolvedTypeInfoByNameProvider : ITypeInfoByNameProvider
    {
      /// <summary>
      /// Single shared instance; the provider has no fields, so one object serves all tests.
      /// </summary>
      public static readonly UnresolvedTypeInfoByNameProvider INSTANCE = new UnresolvedTypeInfoByNameProvider();

      /// <summary>
      /// Private constructor, so callers go through INSTANCE.
      /// </summary>
      UnresolvedTypeInfoByNameProvider() { }
      #region ITypeInfoByNameProvider Members

      /// <summary>
      /// Ignores searchReferencedAssemblies. A null or empty assemblyName leaves assemblyNameInfo
      /// null, which is why TestSimpleType sees a null DeclaringAssemblyName. Any other text goes
      /// through ParseAssemblyName, so "mscorlib, Version=2.1.4, PublicKeyToken=null" becomes the
      /// info whose FullName later tests compare.
      /// </summary>
      public IMetadataTypeInfo GetTypeInfoFromQualifiedName(string name, string assemblyName, bool searchReferencedAssemblies)
      {
        AssemblyNameInfo assemblyNameInfo = null;

        if (!string.IsNullOrEmpty(assemblyName))
          assemblyNameInfo = assemblyName.ParseAssemblyName();

        return new UnresolvedTypeInfo(name, assemblyNameInfo);
      }
      #endregion
    }

    [Test]
    public void TestSimpleType()
    {
      // The name has no assembly part, so the resulting type info carries no declaring assembly
      // name, as the asserts below check.
      var parser = new MetadataSpecificTypeNameParser("X.Y", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataClassType = type as IMetadataClassType;

      Assert.IsNotNull(metadataClassType, "metadataClassType != null");
      Assert.AreEqual("X.Y", metadataClassType.AssemblyQualifiedName);
      Assert.AreEqual("X.Y", metadataClassType.Type.FullyQualifiedName);
      Assert.IsNull(metadataClassType.Type.DeclaringAssemblyName, "metadataClassType.Type.DeclaringAssemblyName == null");
      // A non-generic name yields an empty Arguments array rather than null, since Length is read
      // without a null check.
      Assert.AreEqual(0, metadataClassType.Arguments.Length);
    }

    [Test]
    public void TestGenericTypeType1()
    {
      // Generic arguments here are bare names with no brackets of their own, and the nested
      // A`1[X.Y.C] is itself the first argument of B`2.
      var parser = new MetadataSpecificTypeNameParser("B`2[A`1[X.Y.C],X.Y.C]", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      // The rendering puts ", " between arguments, so the input's "],X" comes back as "], X".
      Assert.AreEqual("B`2[A`1[X.Y.C], X.Y.C]", type.AssemblyQualifiedName);
    }

    [Test]
    public void TestGenericTypeType2()
    {
      var parser = new MetadataSpecificTypeNameParser("B`2[X.Y.Z,Z.Y.X]", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      // Same normalization with two flat arguments: "X.Y.Z,Z.Y.X" renders as "X.Y.Z, Z.Y.X".
      Assert.AreEqual("B`2[X.Y.Z, Z.Y.X]", type.AssemblyQualifiedName);
    }

    [Test]
    public void TestGenericTypeType3()
    {
      // Mixes a bare argument with a bracketed, assembly-qualified one and qualifies the outer
      // type too. The input already has a space after each comma, so the expected output equals
      // the input exactly.
      var parser = new MetadataSpecificTypeNameParser("System.Func`2[System.Exception, [System.Boolean, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]], mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();
      
      Assert.IsNotNull(type, "type != null");
      Assert.AreEqual("System.Func`2[System.Exception, [System.Boolean, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]], mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", type.AssemblyQualifiedName);
    }

    [Test]
    public void TestReferencedType()
    {
      // The text after the first top-level comma is the assembly part that reaches the provider as
      // assemblyName.
      var parser = new MetadataSpecificTypeNameParser("X.Y, mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataClassType = type as IMetadataClassType;

      Assert.IsNotNull(metadataClassType, "metadataClassType != null");
      Assert.AreEqual("X.Y, mscorlib, Version=2.1.4, PublicKeyToken=null", metadataClassType.AssemblyQualifiedName);
      Assert.AreEqual("X.Y", metadataClassType.Type.FullyQualifiedName);
      // FullName reproduces the assembly part as written, while FullyQualifiedName above keeps
      // only the type name.
      Assert.AreEqual("mscorlib, Version=2.1.4, PublicKeyToken=null", metadataClassType.Type.DeclaringAssemblyName.FullName);
      Assert.AreEqual(0, metadataClassType.Arguments.Length);
    }

    [Test]
    public void TestPointers()
    {
      // Two pointer suffixes; only the outermost wrapper is checked, and it must be a pointer
      // type.
      var parser = new MetadataSpecificTypeNameParser("X.Y**, mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataPointerType metadataPointerType = type as IMetadataPointerType;

      Assert.IsNotNull(metadataPointerType, "metadataPointerType != null");
      Assert.AreEqual("X.Y**, mscorlib, Version=2.1.4, PublicKeyToken=null", metadataPointerType.AssemblyQualifiedName);
    }

    [Test]
    public void TestReference()
    {
      // A by-reference suffix after a pointer makes the reference type the outer layer, with the
      // pointer inside it.
      var parser = new MetadataSpecificTypeNameParser("X.Y*&, mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataReferenceType metadataReferenceType = type as IMetadataReferenceType;

      Assert.IsNotNull(metadataReferenceType, "metadataReferenceType != null");
      Assert.AreEqual("X.Y*&, mscorlib, Version=2.1.4, PublicKeyToken=null", metadataReferenceType.AssemblyQualifiedName);
    }

    [Test]
    public void TestMixed()
    {
      // Pointers are followed by three array suffixes, [] then [*] then [,], and the outermost
      // layer must be an array type.
      var parser = new MetadataSpecificTypeNameParser("X.Y**[][*][,], mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataArrayType metadataArrayType = type as IMetadataArrayType;

      Assert.IsNotNull(metadataArrayType, "metadataArrayType != null");
      // [*] comes back as [], so the expected string differs from the input only there.
      Assert.AreEqual("X.Y**[][][,], mscorlib, Version=2.1.4, PublicKeyToken=null", metadataArrayType.AssemblyQualifiedName);
    }

    [Test]
    public void TestStrangeName1()
    {
      // Plus signs, slashes and backticks followed by letters all stay in one class type name, as
      // the FullyQualifiedName assert below shows.
      var parser = new MetadataSpecificTypeNameParser("X++Y//Z`12kk`+2, mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataArrayType = type as IMetadataClassType;

      Assert.IsNotNull(metadataArrayType, "metadataArrayType != null");
      Assert.AreEqual("X++Y//Z`12kk`+2", metadataArrayType.Type.FullyQualifiedName);
      Assert.AreEqual("mscorlib, Version=2.1.4, PublicKeyToken=null", metadataArrayType.Type.DeclaringAssemblyName.FullName);
    }

    [Test]
    public void TestEscaping1()
    {
      // Backslash escapes keep the next character literally, so the escaped spaces, '[' and ','
      // become part of the name instead of starting arguments, an array or the assembly part. The
      // unescaped leading space is dropped: the expected name begins with the escaped space. The
      // first unescaped comma still starts the assembly part.
      var parser = new MetadataSpecificTypeNameParser(" \\ X\\ \\[\\,, mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataArrayType = type as IMetadataClassType;

      Assert.IsNotNull(metadataArrayType, "metadataArrayType != null");
      Assert.AreEqual(" X [,", metadataArrayType.Type.FullyQualifiedName);
      Assert.AreEqual("mscorlib, Version=2.1.4, PublicKeyToken=null", metadataArrayType.Type.DeclaringAssemblyName.FullName);
    }

    [Test]
    public void TestGenericReferencedType()
    {
      // The argument in double brackets carries its own assembly name, which the provider receives
      // separately from the outer type's assembly.
      var parser = new MetadataSpecificTypeNameParser("X.Y`1[[X.Z, mscorlib]], mscorlib, Version=2.1.4, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataClassType = type as IMetadataClassType;

      Assert.IsNotNull(metadataClassType, "metadataClassType != null");
      Assert.AreEqual("X.Y`1[[X.Z, mscorlib]], mscorlib, Version=2.1.4, PublicKeyToken=null", metadataClassType.AssemblyQualifiedName);
      // The arity suffix `1 stays in the type name, while the argument itself is exposed only
      // through Arguments.
      Assert.AreEqual("X.Y`1", metadataClassType.Type.FullyQualifiedName);
      Assert.AreEqual("mscorlib, Version=2.1.4, PublicKeyToken=null", metadataClassType.Type.DeclaringAssemblyName.FullName);
      Assert.AreEqual(1, metadataClassType.Arguments.Length);

      IMetadataClassType argumentType = metadataClassType.Arguments[0] as IMetadataClassType;

      Assert.IsNotNull(argumentType, "argumentType != null");
      Assert.AreEqual("X.Z", argumentType.Type.FullyQualifiedName);
      // An assembly part with only a simple name is accepted, and FullName returns it unchanged.
      Assert.AreEqual("mscorlib", argumentType.Type.DeclaringAssemblyName.FullName);
      Assert.AreEqual(0, argumentType.Arguments.Length);
    }

    [Test]
    public void TestRealCase1()
    {
      // Fully qualified generic arguments nested two levels deep, all in the same assembly.
      var parser = new MetadataSpecificTypeNameParser("B`2[[A`1[[X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null],[X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataClassType = type as IMetadataClassType;

      Assert.IsNotNull(metadataClassType, "metadataClassType != null");
      // The only change from the input is the space added between the two outer arguments, where
      // "],[" becomes "], [".
      Assert.AreEqual("B`2[[A`1[[X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null], [X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", metadataClassType.AssemblyQualifiedName);
    }

    [Test]
    public void TestRealCase2()
    {
      // A generic type named by its arity alone, with no argument list.
      var parser = new MetadataSpecificTypeNameParser("B`2, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      IMetadataClassType metadataClassType = type as IMetadataClassType;

      Assert.IsNotNull(metadataClassType, "metadataClassType != null");
      // The expected rendering lists placeholder arguments T0 and T1 for the two parameters
      // declared by `2, although the input gave none.
      Assert.AreEqual("B`2[T0, T1], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", metadataClassType.AssemblyQualifiedName);
      Assert.AreEqual("genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", metadataClassType.Type.DeclaringAssemblyName.FullName);
    }

    [Test]
    public void TestRealCase3()
    {
      // Array suffixes after a closed generic type: a vector, then a rank-3 array.
      var parser = new MetadataSpecificTypeNameParser("B`2[[X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null],[X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]][][,,], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.AreEqual("B`2[[X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null], [X.Y.C, genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]][][,,], genarg, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", type.AssemblyQualifiedName);
    }

    [Test]
    public void TestArray()
    {
      var parser = new MetadataSpecificTypeNameParser("System.Byte[], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      // Checks the concrete MetadataArrayType class, not only an interface.
      Assert.IsTrue(type is MetadataArrayType, "type '{0}' is not array type", type.GetType().FullName);
      Assert.AreEqual("System.Byte[], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", type.AssemblyQualifiedName);
    }

    /// <summary>
    /// These bound cases are marked Ignore, so NUnit skips them. Their expectations drop the bound
    /// text from the rendered name.
    /// </summary>
    [Test, Ignore("RSRP-171368")]
    public void TestBounds1()
    {
      var parser = new MetadataSpecificTypeNameParser("System.Byte[0..], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      Assert.AreEqual("System.Byte[], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", parser.Parse().AssemblyQualifiedName);
    }

    [Test, Ignore("RSRP-171368")]
    public void TestBounds2()
    {
      var parser = new MetadataSpecificTypeNameParser("System.Byte[0..,], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      Assert.AreEqual("System.Byte[,], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", parser.Parse().AssemblyQualifiedName);
    }

    [Test, Ignore("RSRP-171368")]
    public void TestBounds3()
    {
      var parser = new MetadataSpecificTypeNameParser("System.Byte[0..1], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      Assert.AreEqual("System.Byte[], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", parser.Parse().AssemblyQualifiedName);
    }

    [Test]
    public void TestArrayOfGeneric()
    {
      // The input comes from the runtime's own AssemblyQualifiedName, so the exact string depends
      // on the framework in use. Getting it back unchanged shows the parser's output format
      // matches the runtime's for this shape.
      var typeName = typeof(Nullable<byte>[]).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.IsTrue(type is MetadataArrayType, "type '{0}' is not array type", type.GetType().FullName);
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestGenericOfArray()
    {
      // A generic whose argument is an array; the runtime writes the argument in double brackets
      // with its own assembly name.
      var typeName = typeof(IEnumerable<byte[]>).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestMultiArray()
    {
      // A rank-4 array, which the runtime writes as [,,,] after the element type.
      var typeName = typeof(int[,,,]).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.IsTrue(type is MetadataArrayType, "type '{0}' is not array type", type.GetType().FullName);
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestGenericOfMultiArray()
    {
      // A rank-4 array used as a generic argument, so the array suffix sits inside the argument's
      // brackets.
      var typeName = typeof(IEnumerable<int[,,,]>).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestGenericOfMultiArrayOfGeneric()
    {
      // A nullable element inside a multidimensional array inside a generic, so brackets nest
      // three levels deep.
      var typeName = typeof(IEnumerable<Nullable<int>[,,,]>).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestMultiArrayOfGeneric()
    {
      // Here the array wraps the generic, so the outermost parsed layer must be an array type.
      var typeName = typeof(Nullable<int>[,,,]).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.IsTrue(type is MetadataArrayType, "type '{0}' is not array type", type.GetType().FullName);
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestArrayOfArray()
    {
      // A jagged mix: the runtime writes int[][,], and the parser must render the suffixes back in
      // the same order.
      var typeName = typeof(int[][,]).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.IsTrue(type is MetadataArrayType, "type '{0}' is not array type", type.GetType().FullName);
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestArrayOfArrayOfGeneric()
    {
      // Same suffix order, but on a generic element type that carries its own bracketed argument.
      var typeName = typeof(Nullable<int>[][,]).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.IsTrue(type is MetadataArrayType, "type '{0}' is not array type", type.GetType().FullName);
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }

    [Test]
    public void TestArrayOfGenericOfArray()
    {
      // An array of a generic whose argument is itself an array; array suffixes appear both inside
      // and after the argument list.
      var typeName = typeof(IEnumerable<int[]>[,]).AssemblyQualifiedName;
      var parser = new MetadataSpecificTypeNameParser(typeName, UnresolvedTypeInfoByNameProvider.INSTANCE, false);
      IMetadataType type = parser.Parse();

      Assert.IsNotNull(type, "type != null");
      Assert.AreEqual(typeName, type.AssemblyQualifiedName);
    }
  }
}
