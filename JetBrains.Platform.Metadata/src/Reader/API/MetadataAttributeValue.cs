/*
 * Holds one attribute argument value: a type plus either a scalar value or, for array types, an
 * array of element values. MakeScalar and MakeArray are the only constructors that take arguments,
 * and both reject a null type. So a null type only occurs in BadValue or a default instance, and
 * IsBadValue tests for exactly that. ToString renders bad values, arrays and scalars differently.
 */
namespace JetBrains.Metadata.Reader.API
{
  using System;
  using Annotations;
  using Util;


  public struct MetadataAttributeValue
  {
    readonly IMetadataType myType;
    readonly object myValue;
    readonly MetadataAttributeValue[] myValuesArray;


    MetadataAttributeValue(IMetadataType type, object value, MetadataAttributeValue[] valuesArray)
    {
      myType = type;
      myValue = value;
      myValuesArray = valuesArray;
    }

    public IMetadataType Type { get { return myType; } }
    public object Value { get { return myValue; } }
    public MetadataAttributeValue[] ValuesArray { get { return myValuesArray; } }

    /// <summary>
    /// Any default-initialized instance also has a null type, so it reports IsBadValue too.
    /// </summary>
    public static MetadataAttributeValue BadValue = new MetadataAttributeValue();

    public static MetadataAttributeValue MakeArray(
      [NotNull] IMetadataArrayType arrayType, MetadataAttributeValue[] valuesArray)
    {
      if (arrayType == null)
        throw new ArgumentNullException("arrayType");

      return new MetadataAttributeValue(arrayType, null, valuesArray);
    }

    public static MetadataAttributeValue MakeScalar([NotNull] IMetadataType type, object value)
    {
      if (type == null)
        throw new ArgumentNullException("type");

      return new MetadataAttributeValue(type, value, null);
    }

    /// <summary>
    /// Looks the type up by qualified name in the given assembly and wraps it as a class type with
    /// no generic arguments. For example, MakeScalar(corlib, "System.Int32", 8) stores the boxed 8
    /// together with corlib's Int32 type.
    /// </summary>
    public static MetadataAttributeValue MakeScalar(
      [NotNull] IMetadataAssembly assembly, [NotNull] string type, object value)
    {
      if (assembly == null)
        throw new ArgumentNullException("assembly");
      if (type == null)
        throw new ArgumentNullException("type");

      return new MetadataAttributeValue(
        MetadataTypeFactory.CreateClassType(
          assembly.GetTypeInfoFromQualifiedName(type), null, null), value, null);
    }

    public bool IsBadValue()
    {
      return myType == null;
    }

    public override string ToString()
    {
      if (IsBadValue())
        return "(BadValue)";
      // An array value prints its elements joined by ", ", for example "[1, 2]". A null array and
      // a null scalar both print "(null)".
      if (myType is IMetadataArrayType)
      {
        return myValuesArray == null
               ? "(null)"
               : "[" + myValuesArray.AggregateString(", ") + "]";
      }
      return myValue == null
             ? "(null)"
             : myValue.ToString();
    }
  }
}
