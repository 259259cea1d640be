/*
 * Decodes a marshaling descriptor blob into an IMarshalSpec. The first compressed integer selects
 * the native type. For fixed arrays, safe arrays, fixed system strings, arrays and custom
 * marshalers, the remaining fields are read in a fixed order, and optional trailing fields missing
 * at the end of the blob take defaults. Any other native type yields an intrinsic spec that
 * carries only that type.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API.MarshalSpec;
using JetBrains.Util;
using JetBrains.Util.Interop;

namespace JetBrains.Metadata.Utils
{
  public static class MarshalSpecParser
  {
    public static IMarshalSpec Parse([NotNull] IBlob blob)
    {
      if (blob == null) throw new ArgumentNullException("blob");

      // Parsing always starts at offset 0, so the descriptor is expected to be the blob's first
      // value.
      var reader = blob.CreateReader(0);
      var descriptor = (NativeType) reader.ReadCompressedInteger();

      switch (descriptor)
      {
        case NativeType.FIXEDARRAY:
          {
            var nElem = (int) reader.ReadCompressedInteger();
            var elemType = NativeType.NONE;
            // The element type is optional; a blob that ends right after the count gives NONE.
            if (!reader.Eof())
            {
              elemType = (NativeType) reader.ReadCompressedInteger();
            }
            return new FixedArrayMarshalSpec(elemType, nElem);
          }
        case NativeType.SAFEARRAY:
          {
            if (reader.Eof())
              return new SafeArrayMarshalSpec(VariantType.NONE);
            return new SafeArrayMarshalSpec((VariantType) reader.ReadCompressedInteger());
          }
        case NativeType.FIXEDSYSSTRING:
          {
            if (reader.Eof())
              return new FixedSysStringMarshalSpec(0);
            return new FixedSysStringMarshalSpec((int) reader.ReadCompressedInteger());
          }
        case NativeType.CUSTOMMARSHALER:
          {
            // The record is four UTF-8 constants read in sequence: GUID text, unmanaged type,
            // managed type and cookie. Each read advances the cursor, so this order must be kept.
            var guidString = reader.ReadUtf8Constant();

            var guid = Guid.Empty;

            // Empty or unparsable GUID text leaves Guid.Empty instead of failing the whole parse.
            if (!string.IsNullOrEmpty(guidString))
              try
              {
                guid = new Guid(guidString);
              }
              catch (FormatException)
              {
              }

            var unmanagedType = reader.ReadUtf8Constant();
            var managedType = reader.ReadUtf8Constant();
            var cookie = reader.ReadUtf8Constant();

            return new CustomMarshalerMarshalSpec(guid, unmanagedType, managedType, cookie);
          }
        case NativeType.ARRAY:
          {
            var numParamIdx = 0;
            var numElem = 0;
            var arrayElemType = NativeType.NONE;

            // The three trailing fields are each read only while data remains. A blob holding just
            // the element type therefore yields numElem and numParamIdx of 0, and a later field
            // can only be present if the earlier ones are.
            if (!reader.Eof())
            {
              arrayElemType = (NativeType) reader.ReadCompressedInteger();
            }

            if (!reader.Eof())
            {
              numElem = (int)reader.ReadCompressedInteger();
            }

            if (!reader.Eof())
            {
              numParamIdx = (int)reader.ReadCompressedInteger();
            }

            return new ArrayMarshalSpec(arrayElemType, numElem, numParamIdx);
          }
          default:
          return new IntrinsicMarshalSpec(descriptor);
      }
    }
  }
}
