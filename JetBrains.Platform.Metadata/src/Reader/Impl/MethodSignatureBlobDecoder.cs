/*
 * Decodes a method signature blob into a caller-chosen signature form. The first byte holds the
 * calling-convention flags. An optional generic parameter count and the parameter count follow.
 * The return type and each parameter type are then decoded through TypeBlobDecoder, using a type
 * builder that the signature builder supplies. For varargs signatures, the types after the
 * sentinel byte are kept in a separate array. All parts are handed to the builder at the end.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  public static class MethodSignatureBlobDecoder
  {
    public static TSig DecodeBlob<TType, TSig>([NotNull] IBinaryReader reader, [NotNull] IMethodSignatureBuilder<TType, TSig> builder)
    {
      // The flag byte is tested bitwise below to get the generic, varargs, this and explicit-this
      // properties.
      var prologs = (Prologs) reader.ReadByte();
      uint metadataTokenRow = 0;
      // The generic count comes before the parameter count only when this flag is set. Otherwise
      // it stays 0, and that 0 is what GetTypeBuilder and BuildMethodSignature receive.
      if ((prologs & Prologs.GenericSignature) == Prologs.GenericSignature)
        metadataTokenRow = reader.ReadCompressedInteger(); // number of generic args for this method

      // The type builder is fetched only once the generic count is known, so it can be told how
      // many method generic arguments exist.
      ITypeBuilder<TType, TSig> typeBuilder = builder.GetTypeBuilder(metadataTokenRow);

      bool isVarargs = (prologs & Prologs.MethodVarArgs) == (Prologs.MethodVarArgs | Prologs.Method);
      bool hasThis = (prologs & Prologs.HasThis) == Prologs.HasThis;
      bool isExplicitThis = (prologs & Prologs.ExplicitThis) == Prologs.ExplicitThis;
      uint numParams = reader.ReadCompressedInteger();

      // The return type comes before the parameter types in the blob, so it must be decoded first.
      TType returnType = TypeBlobDecoder.DecodeType(reader, typeBuilder);
      // With an explicit this, the first counted parameter is the this type. It is decoded only to
      // move the reader past it, then dropped from the count.
      if (isExplicitThis)
      {
        TypeBlobDecoder.DecodeType(reader, typeBuilder);
        numParams--;
      }

      // Both arrays stay as shared empty instances when there are no parameters.
      TType[] paramTypes = EmptyArray<TType>.Instance;
      TType[] vparamTypes = EmptyArray<TType>.Instance;

      if (numParams > 0)
      {
        if (isVarargs)
        {
          var paramTypesList = new List<TType>();
          var vparamTypesList = new List<TType>();
          int j;
          // Each pass peeks one byte. A sentinel stops the loop, leaving j at the first vararg
          // slot; the sentinel itself is consumed but does not count. Any other byte is rewound so
          // DecodeType sees the whole type. Example: numParams=3 with blob I4, Sentinel, String,
          // Object gives fixed [I4] and vararg [String, Object].
          for (j = 0; j < numParams && !reader.Eof(); j++)
          {
            int mark = reader.Position;
            var sentinel = reader.ReadByte();
            if (sentinel == (byte) ElementType.Sentinel)
              break;
            reader.Position = mark;
            paramTypesList.Add(TypeBlobDecoder.DecodeType(reader, typeBuilder));
          }
          // Counting continues from j, so fixed and vararg types together never exceed numParams.
          // Reaching the end of the blob stops early and returns shorter arrays.
          while (j < numParams && !reader.Eof())
          {
            vparamTypesList.Add(TypeBlobDecoder.DecodeType(reader, typeBuilder));
            j++;
          }
          paramTypes = paramTypesList.ToArray();
          vparamTypes = vparamTypesList.ToArray();
        }
        else
        {
          var paramTypesList = new List<TType>();
          // The end-of-blob check makes a truncated blob yield fewer parameters instead of reading
          // past the data.
          for (int j = 0; j < numParams && !reader.Eof(); j++)
          {
            paramTypesList.Add(TypeBlobDecoder.DecodeType(reader, typeBuilder));
          }
          paramTypes = paramTypesList.ToArray();
        }
      }

      return builder.BuildMethodSignature(
        isVarargs,
        hasThis,
        metadataTokenRow,
        returnType,
        paramTypes,
        vparamTypes
        );
    }
  }
}
