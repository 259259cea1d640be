/*
 * Turns a decoded marshalling descriptor into a MarshalAsAttribute. The native type becomes the
 * single positional UnmanagedType argument, and the fields of the descriptor's concrete class
 * become named arguments. The spec is tested against each descriptor class in turn, and each test
 * that matches adds its fields. AddSubType and AddCount drop values equal to the attribute's
 * defaults. Every argument value is typed through the core library, so without it nothing is
 * built.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.API.MarshalSpec;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Writes a marshalling descriptor out as the MarshalAsAttribute a compiler reads it from.
  /// </summary>
  internal static class MarshalSpecConverter
  {
    private const string MarshalAsAttribute = "System.Runtime.InteropServices.MarshalAsAttribute";
    private const string UnmanagedType = "System.Runtime.InteropServices.UnmanagedType";

    /// <summary>
    /// Null when the core library, whose enum and value types the arguments take, cannot be found.
    /// Counts and indexes of zero and element types of NONE are left out, as the attribute's
    /// defaults.
    /// </summary>
    [CanBeNull]
    public static ICompilerSpecificAttribute CreateMarshalAsAttribute([NotNull] IMarshalSpec spec, [NotNull] IMetadataAssembly context)
    {
      IMetadataAssembly corlib = context.GetCorlib();
      if (corlib == null)
        return null;

      var named = new List<Pair<string, MetadataAttributeValue>>();
      var fixedArray = spec as FixedArrayMarshalSpec;
      if (fixedArray != null)
      {
        AddSubType(named, corlib, fixedArray.ElementType);
        AddCount(named, corlib, "SizeConst", "System.Int32", fixedArray.NumElem);
      }
      var array = spec as ArrayMarshalSpec;
      if (array != null)
      {
        AddSubType(named, corlib, array.ElementType);
        // The parameter index is boxed as a short so the value agrees with the System.Int16 type
        // name passed beside it.
        AddCount(named, corlib, "SizeParamIndex", "System.Int16", (short) array.ParamNum);
        AddCount(named, corlib, "SizeConst", "System.Int32", array.NumElem);
      }
      var fixedString = spec as FixedSysStringMarshalSpec;
      if (fixedString != null)
        AddCount(named, corlib, "SizeConst", "System.Int32", fixedString.Size);
      var safeArray = spec as SafeArrayMarshalSpec;
      // NONE means no element type was given, so SafeArraySubType is left out and the attribute's
      // default applies.
      if (safeArray != null && safeArray.ElementType != VariantType.NONE)
        named.Add(Pair.Of("SafeArraySubType", MetadataAttributeValue.MakeScalar(
          corlib, "System.Runtime.InteropServices.VarEnum", (int) safeArray.ElementType.ToVarEnum())));
      var customMarshaler = spec as CustomMarshalerMarshalSpec;
      if (customMarshaler != null)
      {
        named.Add(Pair.Of("MarshalType", MetadataAttributeValue.MakeScalar(corlib, "System.String", customMarshaler.ManagedType)));
        // MarshalType is always added for a custom marshaler, but a null or empty cookie adds no
        // MarshalCookie.
        if (!string.IsNullOrEmpty(customMarshaler.Cookie))
          named.Add(Pair.Of("MarshalCookie", MetadataAttributeValue.MakeScalar(corlib, "System.String", customMarshaler.Cookie)));
      }

      // Named arguments keep the order in which they were added above.
      return new CompilerSpecificAttribute(
        MarshalAsAttribute,
        new[] {MetadataAttributeValue.MakeScalar(corlib, UnmanagedType, (int) spec.Type.ToUnmanagedType())},
        named.ToArray());
    }

    private static void AddSubType(List<Pair<string, MetadataAttributeValue>> named, IMetadataAssembly corlib, NativeType elementType)
    {
      if (elementType != NativeType.NONE)
        named.Add(Pair.Of("ArraySubType", MetadataAttributeValue.MakeScalar(corlib, UnmanagedType, (int) elementType.ToUnmanagedType())));
    }

    /// <summary>
    /// Convert.ToInt32 takes the boxed short or int alike. A value of 0 is skipped: NumElem 0 adds
    /// no SizeConst, while NumElem 16 adds SizeConst = 16 typed as System.Int32.
    /// </summary>
    private static void AddCount(List<Pair<string, MetadataAttributeValue>> named, IMetadataAssembly corlib, string name, string type, object value)
    {
      if (System.Convert.ToInt32(value) != 0)
        named.Add(Pair.Of(name, MetadataAttributeValue.MakeScalar(corlib, type, value)));
    }
  }
}
