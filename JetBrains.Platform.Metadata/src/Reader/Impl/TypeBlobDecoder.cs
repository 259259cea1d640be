/*
 * Decodes one type from a signature blob by recursion on its leading element-type byte. The
 * ITypeBuilder builds each result, so the decoder works for any TType. Prefix kinds such as
 * pointers, by-refs, arrays, modifiers and pinned wrap the type that follows through a recursive
 * call. Function pointers go back into MethodSignatureBlobDecoder, which calls DecodeType again
 * for its own types. An empty reader, End, or an unknown byte yields the builder's undecoded type.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  public static class TypeBlobDecoder
  {
    public static TType DecodeType<TType, TMethodSig>([NotNull] IBinaryReader reader, [NotNull] ITypeBuilder<TType, TMethodSig> typeBuilder)
    {
      // At end of data there is no byte to dispatch on, so an undecoded placeholder is returned.
      if (reader.Eof())
        return typeBuilder.BuildUndecodedType();

      var type = (ElementType) reader.ReadByte();

      switch (type)
      {
        // End is only logged; control falls to the undecoded result after the switch.
        case ElementType.End:
          Logger.LogMessage(LoggingLevel.VERBOSE, "ElementType.End is not supported");
          break;

        case ElementType.Void:
        case ElementType.Bool:
        case ElementType.Char:
        case ElementType.I1:
        case ElementType.U1:
        case ElementType.I2:
        case ElementType.U2:
        case ElementType.I4:
        case ElementType.U4:
        case ElementType.I8:
        case ElementType.U8:
        case ElementType.R4:
        case ElementType.R8:
        case ElementType.String:
        case ElementType.TypedByRef:
        case ElementType.I:
        case ElementType.U:
        case ElementType.Object:
          {
            // These kinds are complete in their single byte, so no more data is read.
            return typeBuilder.BuildWellKnownType(type);
          }
        case ElementType.Ptr:
          // The pointer wraps whatever type follows. For example, Ptr Ptr I4 decodes to a pointer
          // to a pointer to I4 through two recursive calls.
          return typeBuilder.BuildPointerType(DecodeType(reader, typeBuilder));

        case ElementType.ByRef:
          return typeBuilder.BuildReferenceType(DecodeType(reader, typeBuilder));

        case ElementType.ValueType:
        case ElementType.Class:
          return DecodeTypeDefOrRef(reader, typeBuilder);

        // Var is followed by a compressed index into the enclosing type's generic parameters; MVar
        // indexes the method's own.
        case ElementType.Var:
            return typeBuilder.BuildTypeGenericArgument(reader.ReadCompressedInteger());

        case ElementType.MVar:
          return typeBuilder.BuildMethodGenericArgument(reader.ReadCompressedInteger());

        case ElementType.Array:
          return DecodeArrayType(reader, typeBuilder);

        case ElementType.GenericInst:
          return DecodeGenericInstance(reader, typeBuilder);

        case ElementType.FnPtr:
          {
            // A function pointer carries a full method signature inline. It is decoded with the
            // builder's signature builder, and the reader ends up after it.
            var sig = MethodSignatureBlobDecoder.DecodeBlob(reader, typeBuilder.MethodSignatureBuilder);
            return typeBuilder.BuildFunctionPointer(sig);
          }

        case ElementType.SzArray:
          // SzArray is followed only by its element type. The general Array kind also carries a
          // shape and goes to DecodeArrayType.
          return typeBuilder.BuildArrayType(DecodeType(reader, typeBuilder));

        case ElementType.CmodReqd:
          return DecodeModReq(reader, typeBuilder);

        case ElementType.CmodOpt:
          return DecodeModOpt(reader, typeBuilder);

        case ElementType.Pinned:
          return typeBuilder.AddPinnedConstraint(DecodeType(reader, typeBuilder));

        // These markers are skipped and the next type is decoded in their place, so they leave no
        // trace in the result.
        case ElementType.Internal:
        case ElementType.Modifier:
        case ElementType.Sentinel:
          return DecodeType(reader, typeBuilder);


        default:
          // Unknown bytes are logged in hex. Only that byte is consumed before the undecoded
          // result is returned.
          Logger.LogMessage(LoggingLevel.VERBOSE, "Unsupported element type {0:X}", type);
          break;
      }

      return typeBuilder.BuildUndecodedType();
    }

    private static T DecodeTypeDefOrRef<T, TMethodSig>([NotNull] IBinaryReader reader, [NotNull] ITypeBuilder<T, TMethodSig> typeBuilder)
    {
      // The compressed TypeDefOrRef coded index is expanded into a token for the builder.
      MetadataToken tt = reader.ReadTypeDefOrTypeRefEncoded();
      return typeBuilder.BuildClassType(tt);
    }

    private static T DecodeModOpt<T, TMethodSig>(IBinaryReader reader, ITypeBuilder<T, TMethodSig> typeBuilder)
    {
      // The modifier's type token comes before the modified type, so the two reads must stay in
      // this order. For example, CmodOpt followed by a token and I4 makes I4 carry that optional
      // modifier.
      T modifierType = DecodeTypeDefOrRef(reader, typeBuilder);
      T elementType = DecodeType(reader, typeBuilder);

      return typeBuilder.AddOptionalModifier(elementType, modifierType);
    }

    private static T DecodeModReq<T, TMethodSig>(IBinaryReader reader, ITypeBuilder<T, TMethodSig> typeBuilder)
    {
      T modifierType = DecodeTypeDefOrRef(reader, typeBuilder);
      T elementType = DecodeType(reader, typeBuilder);

      return typeBuilder.AddRequiredModifier(elementType, modifierType);
    }

    private static T DecodeGenericInstance<T, TMethodSig>(IBinaryReader reader, ITypeBuilder<T, TMethodSig> typeBuilder)
    {
      // The generic type itself comes first, then the argument count and the arguments. The
      // end-of-blob check can shorten the argument list.
      T decodeType = DecodeType(reader, typeBuilder);
      uint localCount = reader.ReadCompressedInteger();
      var localInfo = new List<T>();
      for (int i = 0; i < localCount && !reader.Eof(); ++i)
      {
        localInfo.Add(DecodeType(reader, typeBuilder));
      }
      return typeBuilder.BuildGenericInst(decodeType, localInfo.ToArray());
    }

    private static T DecodeArrayType<T, TMethodSig>(IBinaryReader reader, ITypeBuilder<T, TMethodSig> typeBuilder)
    {
      // The array shape follows the element type: rank, then a count of sizes, then a count of
      // signed lower bounds. For example, a rank-2 array with size 3 on the first dimension and
      // zero lower bounds reads rank=2, sizes [3], lowerBounds [0, 0].
      T elementType = DecodeType(reader, typeBuilder);
      uint rank = reader.ReadCompressedInteger();

      uint sizesCount = reader.ReadCompressedInteger();
      var sizes = new List<uint>();
      for (int i = 0; i < sizesCount && !reader.Eof(); i++)
      {
        sizes.Add(reader.ReadCompressedInteger());
      }

      uint lowerBoundsCount = reader.ReadCompressedInteger();
      var lowerBounds = new List<int>();
      for (int i = 0; i < lowerBoundsCount && !reader.Eof(); i++)
      {
        lowerBounds.Add(reader.ReadCompressedSignedInteger());
      }

      return typeBuilder.BuildArrayType(elementType, rank, sizes.ToArray(), lowerBounds.ToArray());
    }
  }
}
