/*
 * Turns a declarative-security permission-set blob into security attribute objects. DecodeBlob
 * reads the first byte. If it marks the binary format, the blob holds a count of attributes, each
 * with a UTF-8 type name and named field or property arguments read through
 * CustomAttributeBlobDecoder. Any other first byte sends the whole blob to DecodeBlob10. That
 * method reads the blob as UTF-16 text and wraps it in one synthetic PermissionSetAttribute whose
 * XML property holds the text. Both paths return an empty array when the row has no assembly,
 * since type names cannot be resolved without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  internal static class PermissionSetBlobDecoder
  {
    [NotNull]
    public static IMetadataSecurityAttribute[] DecodeBlob([NotNull] IBlob blob, IMetadataSecurityRow context)
    {
      var assembly = context.Assembly;
      if (assembly == null)
        return EmptyArray<IMetadataSecurityAttribute>.Instance;

      // The reader starts at offset 0, and its first byte is the format marker checked next.
      var b = blob.CreateReader(0);
      var args = (Prologs)b.ReadByte();

      if (args != Prologs.PermissionSetBlob20)
      {
        // Many compilers place an XML form of a permission set here, in the form of a Unicode string.
        // That's actually pretty common.

        // So check for this here
        return DecodeBlob10(blob, context);
      }

      // The loop also stops at the end of the blob, so a count larger than the data yields fewer
      // attributes.
      var numAttributes = b.ReadCompressedInteger();

      var attributes = new List<IMetadataSecurityAttribute>();

      for (uint i = 0; i < numAttributes && !b.Eof(); i++)
      {
        var attributeType = b.ReadUtf8Constant();
        var td = assembly.GetTypeInfoFromQualifiedName(attributeType, true);
        var fields = new List<IMetadataCustomAttributeFieldInitialization>();
        var properties = new List<IMetadataCustomAttributePropertyInitialization>();

        // A fresh decoder is bound to each resolved attribute type, so its named arguments are
        // read against that type.
        var decoder = new CustomAttributeBlobDecoder(assembly, td, EmptyArray<IMetadataType>.Instance);

        var namedArgsSize = b.ReadCompressedInteger();
        var numNamed = b.ReadCompressedInteger();
        // Named arguments are read in sequence. A null result aborts the whole decode with an
        // exception naming the attribute type.
        for (uint j = 0; j < numNamed; j++)
        {
          var pair = decoder.ReadNamedArg(b);
          if (pair == null)
            throw new Exception("Unable to read named arg for type " + attributeType);

          // A pair that names a property is stored as a property initialization; every other pair
          // is stored as a field initialization.
          if (pair.Property != null)
            properties.Add(pair);
          else
            fields.Add(pair);
        }
        attributes.Add(new MetadataSecurityAttribute(td, fields.ToArray(), properties.ToArray(), context));
      }

      return attributes.ToArray();
    }

    [NotNull]
    private static IMetadataSecurityAttribute[] DecodeBlob10([NotNull] IBlob blob, IMetadataSecurityRow context)
    {
      var assembly = context.Assembly;
      if (assembly == null)
        return EmptyArray<IMetadataSecurityAttribute>.Instance;

      string xml;
      try
      {
        // The whole blob, including its first byte, is reinterpreted as UTF-16 little-endian text.
        // A decoding exception gives an empty result instead of propagating.
        xml = Encoding.Unicode.GetString(blob.ReadBytes(0, blob.Length));
      }
      catch (Exception)
      {
        return EmptyArray<IMetadataSecurityAttribute>.Instance; // not a Unicode string
      }

      // OK, create a synthetic permission set attribute from the string we read and return
      var st = assembly.Internals.Loader.GetWellKnownType(ElementType.String);
      var mst = MetadataTypeFactory.CreateClassType(st, null, null);
      var asm = st.Assembly;
      if (asm == null)
        return EmptyArray<IMetadataSecurityAttribute>.Instance;

      var td = asm.GetTypeInfoFromQualifiedName("System.Security.Permissions.PermissionSetAttribute", false);
      // If the attribute type has no property named XML, nothing can carry the text, so an empty
      // array is returned.
      var prop = td.GetProperties().FirstOrDefault(x => x.Name == "XML");
      if (prop == null)
        return EmptyArray<IMetadataSecurityAttribute>.Instance;

      // The result is a single attribute with no field initializations and one property
      // initialization, XML set to the decoded text.
      return new IMetadataSecurityAttribute[]
      {
        new MetadataSecurityAttribute(
          td,
          EmptyArray<IMetadataCustomAttributeFieldInitialization>.Instance,
          new IMetadataCustomAttributePropertyInitialization[]
          {
            new CustomAttributeBlobDecoder.NamedArgInitializationData(
              prop,
              MetadataAttributeValue.MakeScalar(mst, xml)
              )
          },
          context
          )
      };
    }
  }
}
