/*
 * Decodes a custom attribute value blob into constructor arguments and named field or property
 * initializations, following the ECMA-335 custom attribute layout. ReadBlob steps past the two
 * prolog bytes and reads one fixed argument per constructor parameter type through ReadFixedArg.
 * It then reads the named-argument count and each named argument through ReadNamedArg.
 * ReadFixedArg splits boxed object, enum, array and scalar values, recursing through ReadArray and
 * ReadFieldOrPropType, and every step advances the same reader, so the calls must follow blob
 * order. A bad value stops decoding and returns a result still flagged HasErrors, holding whatever
 * arrays were already assigned.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  // See ECMA-335, Metadata Validation Rules, page 287
  internal class CustomAttributeBlobDecoder
  {
    /// <summary>
    /// Used to log the assembly location, to look up well-known types for element type tags and to
    /// resolve enum and Type names.
    /// </summary>
    private readonly IMetadataAssembly myAssembly;
    private readonly IMetadataTypeInfo myAttributeType;
    /// <summary>
    /// One entry per constructor parameter in declaration order; its length decides how many fixed
    /// arguments are read before the named-argument count.
    /// </summary>
    private readonly IMetadataType[] myConstructorArgumentsType;

    public CustomAttributeBlobDecoder([NotNull] IMetadataAssembly assembly, [NotNull] IMetadataTypeInfo attributeType,
      [NotNull] IMetadataType[] constructorArgumentsType)
    {
      myAssembly = assembly;
      myAttributeType = attributeType;
      myConstructorArgumentsType = constructorArgumentsType;
    }

    /// <summary>
    /// The result starts flagged HasErrors with empty arrays, so every early return hands back a
    /// consistent error result; only reaching the end clears the flag.
    /// </summary>
    [NotNull]
    public DecodeResult ReadBlob([NotNull] IBlob blob)
    {
      if (blob == null)
      {
        throw new ArgumentNullException("blob");
      }

      var blobBlobReader = blob.CreateReader();
      var decodeResult = new DecodeResult
      {
        HasErrors = true,
        ConstructorArguments = EmptyArray<MetadataAttributeValue>.Instance,
        InitializedFields = EmptyArray<IMetadataCustomAttributeFieldInitialization>.Instance,
        InitializedProperties = EmptyArray<IMetadataCustomAttributePropertyInitialization>.Instance
      };

      // An empty blob yields that error result with no arguments.
      if (blobBlobReader.Eof())
      {
        return decodeResult;
      }

      // The two prolog bytes are read only to move the reader past them; their values are not
      // checked.
      var prolog1 = blobBlobReader.ReadByte();
      var prolog2 = blobBlobReader.ReadByte();

      // With no constructor parameters nothing is read here and ConstructorArguments stays the
      // shared empty array.
      if (myConstructorArgumentsType.Length > 0)
      {
        var constructorArguments = new MetadataAttributeValue[myConstructorArgumentsType.Length];
        for (int i = 0; i < myConstructorArgumentsType.Length; i++)
        {
          var val = ReadFixedArg(blobBlobReader, myConstructorArgumentsType[i]);
          // One unreadable argument abandons the whole blob, and the partly filled array is never
          // published.
          if (val.IsBadValue())
          {
            return decodeResult;
          }

          constructorArguments[i] = val;
        }

        decodeResult.ConstructorArguments = constructorArguments;
      }

      // NumNamed
      if (blobBlobReader.CanReadBytes(2))
      {
        // Reached only when at least two bytes remain, so a blob that ends right after the fixed
        // arguments succeeds with no named arguments.
        var numNamedArg = blobBlobReader.ReadUInt16();
        var fields = new LocalList<IMetadataCustomAttributeFieldInitialization>();
        var properties = new LocalList<IMetadataCustomAttributePropertyInitialization>();

        for (int i = 0; i < numNamedArg; i++)
        {
          NamedArgInitializationData initData = ReadNamedArg(blobBlobReader);
          if (initData == null)
          {
            decodeResult.HasErrors = true;
            return decodeResult;
          }

          // Property lookups never yield null, so every entry read with the property tag lands in
          // properties and every field entry lands in fields.
          if (initData.Property != null)
          {
            properties.Add(initData);
          }
          else
          {
            fields.Add(initData);
          }
        }

        decodeResult.InitializedFields = fields.ToArray();
        decodeResult.InitializedProperties = properties.ToArray();
      }

      decodeResult.HasErrors = false;
      return decodeResult;
    }

    /// <summary>
    /// Reads the field or property tag byte, the member's type, its name as a serialized string,
    /// then its value, in that blob order; returns null for an unknown tag or an unreadable value.
    /// </summary>
    [CanBeNull]
    public NamedArgInitializationData ReadNamedArg([NotNull] IBinaryReader reader)
    {
      var propertyFlag = (ElementType)reader.ReadByte();
      if (propertyFlag != ElementType.Field && propertyFlag != ElementType.Property)
      {
        Logger.LogMessage("MetadataCustomAttribute: propertyFlag != 0x54 && propertyFlag != 0x53 at assembly {0}", myAssembly.Location);
        return null;
      }

      var propType = ReadFieldOrPropType(reader);
      var name = (string)ReadScalarValueRaw(ElementType.String, reader);
      var param1Val = ReadFixedArg(reader, propType);
      if (param1Val.IsBadValue())
      {
        return null;
      }

      // The member is looked up by name on the attribute type and then its base types; an unknown
      // name gives an unresolved placeholder rather than null.
      IMetadataEntity nameedMember = (propertyFlag != ElementType.Property) ? GetField(myAttributeType, name) : GetProperty(myAttributeType, name);
      return new NamedArgInitializationData(nameedMember, param1Val);
    }

    /// <summary>
    /// Boxed maps to object, SzArray recurses for the element type, and Enum reads a type name and
    /// parses it in the assembly; any other tag maps straight to a well-known type. For example,
    /// the bytes SzArray then I4 give an array of Int32.
    /// </summary>
    private IMetadataType ReadFieldOrPropType(IBinaryReader reader)
    {
      var elemType = (ElementType)reader.ReadByte();
      switch (elemType)
      {
        case ElementType.Boxed:
          return MetadataTypeFactory.CreateClassType(myAssembly.Internals.Loader.GetWellKnownType(ElementType.Object));

        case ElementType.SzArray:
          return MetadataTypeFactory.CreateArrayType(ReadFieldOrPropType(reader));

        case ElementType.Enum:
          var enumName = (string)ReadScalarValueRaw(ElementType.String, reader);
          return new MetadataSpecificTypeNameParser(enumName, myAssembly, true).Parse();

        default:
          return MetadataTypeFactory.CreateClassType(myAssembly.Internals.Loader.GetWellKnownType(elemType));
      }
    }

    // See ECMA-335, 23.3 Item 5
    private MetadataAttributeValue ReadFixedArg(IBinaryReader reader, IMetadataType type)
    {
      var elementType = type.FindElementType();
      // An object-typed slot carries its real type tag ahead of the value; a second object tag is
      // rejected instead of being read as another boxed level.
      if (elementType == ElementType.Object)
      {
        var elementTypeOfObjectRealValue = ReadFieldOrPropType(reader);
        if (elementTypeOfObjectRealValue.FindElementType() == ElementType.Object)
        {
          return MetadataAttributeValue.BadValue;
        }

        return ReadFixedArg(reader, elementTypeOfObjectRealValue);
      }

      var namedType = type as IMetadataClassType;
      // Enum values are read with the width of the underlying type but keep the enum type in the
      // result, so an int-backed enum reads four bytes through the I4 case.
      if (namedType != null && namedType.Type.IsEnum())
      {
        var underlyingType = namedType.Type.GetUnderlyingEnumType().Type;
        var underlyingElementType = underlyingType.FindElementType();
        return MetadataAttributeValue.MakeScalar(type, ReadScalarValueRaw(underlyingElementType, reader));
      }

      if (type is IMetadataArrayType)
      {
        return ReadArray(reader, (IMetadataArrayType)type);
      }

      return ReadScalarValue(type, reader);
    }

    /// <summary>
    /// The count is a 32-bit value: all bits set means a null array, more than 65536 elements
    /// counts as bad, and zero gives the shared empty array. For example, a count of 3 is followed
    /// by three element values read through ReadFixedArg.
    /// </summary>
    private MetadataAttributeValue ReadArray(IBinaryReader blob, IMetadataArrayType arrayType)
    {
      var numElements = blob.ReadUInt32();
      if (numElements == 0xffffffffu)
      {
        return MetadataAttributeValue.MakeArray(arrayType, null); // null
      }

      if (numElements > 0x00010000u)
      {
        return MetadataAttributeValue.BadValue;
      }

      if (numElements == 0)
      {
        return MetadataAttributeValue.MakeArray(arrayType, EmptyArray<MetadataAttributeValue>.Instance);
      }

      var values = new MetadataAttributeValue[numElements];
      for (var i = 0; i < numElements; i++)
      {
        // One bad element makes the whole array bad, which in turn fails the caller.
        var val = ReadFixedArg(blob, arrayType.ElementType);
        if (val.IsBadValue())
        {
          return MetadataAttributeValue.BadValue;
        }

        values[i] = val;
      }

      return MetadataAttributeValue.MakeArray(arrayType, values);
    }

    /// <summary>
    /// Matches declared properties by exact name, then recurses up the base chain; when nothing
    /// matches, the unresolved placeholder carries the last type searched, not the attribute type.
    /// </summary>
    private static IMetadataProperty GetProperty(IMetadataTypeInfo type, string name)
    {
      foreach (var prop in type.GetProperties())
      {
        if (prop.Name == name)
        {
          return prop;
        }
      }

      var baseType = type.Base;
      if (baseType != null)
      {
        return GetProperty(baseType.Type, name);
      }

      return new UnresolvedProperty(type, name);
    }

    /// <summary>
    /// Same search as GetProperty, but over fields.
    /// </summary>
    private static IMetadataField GetField(IMetadataTypeInfo type, string name)
    {
      foreach (var prop in type.GetFields())
      {
        if (prop.Name == name)
        {
          return prop;
        }
      }

      var baseType = type.Base;
      if (baseType != null)
      {
        return GetField(baseType.Type, name);
      }

      return new UnresolvedField(type, name);
    }

    private MetadataAttributeValue ReadScalarValue(IMetadataType type, IBinaryReader reader)
    {
      var elementType = type.FindElementType();
      // End means no element type could be found for the type, so the value cannot be read.
      if (elementType == ElementType.End)
      {
        return MetadataAttributeValue.BadValue;
      }

      var value = ReadScalarValueRaw(elementType, reader);
      return MetadataAttributeValue.MakeScalar(type, value);
    }

    /// <summary>
    /// Bool is one byte where any nonzero value is true; String and Type read a UTF-8 constant, and
    /// a null or empty Type name gives null. Other tags are logged and give null rather than
    /// BadValue, so the caller wraps null as a scalar.
    /// </summary>
    private object ReadScalarValueRaw(ElementType elementType, IBinaryReader blob)
    {
      switch (elementType)
      {
        case ElementType.Bool:
          return blob.ReadByte() != 0;

        case ElementType.Char:
          return blob.ReadChar();

        case ElementType.I1:
          return blob.ReadSByte();

        case ElementType.U1:
          return blob.ReadUInt8();

        case ElementType.I2:
          return blob.ReadInt16();

        case ElementType.U2:
          return blob.ReadUInt16();

        case ElementType.I4:
          return blob.ReadInt32();

        case ElementType.U4:
          return blob.ReadUInt32();

        case ElementType.I8:
          return blob.ReadInt64();

        case ElementType.U8:
          return blob.ReadUInt64();

        case ElementType.R4:
          return blob.ReadSingle();

        case ElementType.R8:
          return blob.ReadDouble();

        case ElementType.String:
          return blob.ReadUtf8Constant();

        case ElementType.Type:
          var val = blob.ReadUtf8Constant();
          if (string.IsNullOrEmpty(val))
          {
            return null;
          }

          return myAssembly.GetTypeFromQualifiedName(val, true);
      }

      Logger.LogMessage("Unexpected element type {0}", elementType);
      return null;
    }

    /// <summary>
    /// Filled by ReadBlob; when HasErrors is set, the arrays hold only what was decoded before the
    /// failure.
    /// </summary>
    public class DecodeResult
    {
      public bool HasErrors { get; set; }
      public MetadataAttributeValue[] ConstructorArguments { get; set; }
      public IMetadataCustomAttributeFieldInitialization[] InitializedFields { get; set; }
      public IMetadataCustomAttributePropertyInitialization[] InitializedProperties { get; set; }
    }

    /// <summary>
    /// One object serves both interfaces; Field and Property cast the same entity, so exactly one
    /// of them is non-null for a resolved or placeholder member.
    /// </summary>
    internal class NamedArgInitializationData : IMetadataCustomAttributePropertyInitialization, IMetadataCustomAttributeFieldInitialization
    {
      private readonly IMetadataEntity myEntity;
      private readonly MetadataAttributeValue myValue;

      public NamedArgInitializationData(IMetadataEntity entity, MetadataAttributeValue value)
      {
        myEntity = entity;
        myValue = value;
      }

      public IMetadataField Field
      {
        get { return myEntity as IMetadataField; }
      }

      public IMetadataProperty Property
      {
        get { return myEntity as IMetadataProperty; }
      }

      public MetadataAttributeValue Value
      {
        get { return myValue; }
      }
    }

  }
}
