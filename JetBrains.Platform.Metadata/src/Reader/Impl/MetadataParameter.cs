/*
 * Wraps one parameter of a method, combining its Param metadata row with the parameter type taken
 * from the method's signature. Everything is read in the constructor: the flags and name, whether
 * System.ParamArrayAttribute is present, the marshalling blob when flagged, and the default value.
 * A decimal parameter takes its default from a decimal constant attribute blob, while any other
 * type decodes the Param row's constant blob by element type.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using System;

  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  public class MetadataParameter : MetadataEntity, IMetadataParameter
  {
    #region implementation

    private readonly IMetadataType myType;
    private readonly ParamProperties myProperties;
    private readonly IMetadataMethod myMethod;
    private readonly bool myIsParamArray;
    private readonly bool myHasDefaultValue;

    private readonly IBlob myMarshalSpec;
    private readonly IBlob myDefaultValueBlob;
    private readonly object myDefaultValue;

    public MetadataParameter(MetadataToken token, IMetadataType type, IMetadataMethod method, IMetadataAssembly assembly)
        : base(token, assembly)
    {
      if (assembly == null)
        Assertion.Fail(string.Format("Assembly null for {0}", Name));
      if (method == null)
        Assertion.Fail(string.Format("Method null for {0}", Name));
      if (type == null)
        Assertion.Fail(string.Format("Type null for {0} in method {1}", Name, method.Name));

      myType = type;
      myAssembly = assembly;
      myMethod = method;

      // A nil token gets placeholder properties flagged only as in, so neither a marshal spec nor
      // a row-based default value is read for it.
      myProperties = token.IsNil
          ? new ParamProperties("empty_parameter_name", 0, MetadataToken.Nil, CorParamAttr.pdIn, 0, null)
          : myAssembly.MetadataAccess.GetParameterProperties(myToken);

      myIsParamArray = HasCustomAttribute("System.ParamArrayAttribute");

      if (HasMarshalSpec)
        myMarshalSpec = myAssembly.MetadataAccess.GetMarshalSpec(token);

      // The row's has-default flag is the starting answer; the decimal branch can set it to true
      // even when that flag is clear.
      myHasDefaultValue = (myProperties.ParamFlags & CorParamAttr.pdHasDefault) == CorParamAttr.pdHasDefault;
      // For decimals the default is read from an attribute blob; if no blob is found or it does
      // not decode, the flag and value keep their row-based state.
      if (MetadataTypeUtil.IsMscorlibClassType(myType, "System.Decimal"))
      {
        myDefaultValueBlob = DecimalConstantUtil.ExtractDecimalConstantBlob(this);
        if (myDefaultValueBlob != null)
        {
          decimal? result = DecimalConstantUtil.ExtractDecimalConstant(myDefaultValueBlob);
          if (result.HasValue)
          {
            myDefaultValue = result.Value;
            myHasDefaultValue = true;
          }
        }
      }
      else if (myHasDefaultValue && myProperties.Value != null)
      {
        var elementType = (ElementType)myProperties.ValueElementType;
        // A constant whose element type is END falls back to the element type implied by the
        // parameter's own type.
        if (elementType == ElementType.END)
          elementType = MetadataLoader.FindElementType(myType);

        myDefaultValueBlob = myProperties.Value;

        // The full blob length is passed so the decoder knows how many bytes the literal occupies.
        myDefaultValue = LiteralValueDecoder.GetLiteralValue(elementType, myDefaultValueBlob.CreateReader(0), myProperties.Value.Length);
      }
    }

    #endregion

    #region MethodArgument

    public string Name
    {
      get
      {
        return myProperties.Name;
      }
    }

    public IMetadataType Type
    {
      get
      {
        return myType;
      }
    }

    public IMetadataMethod DeclaringMethod
    {
      get
      {
        return myMethod;
      }
    }

    public IBlob MarshalSpec
    {
      get
      {
        return myMarshalSpec;
      }
    }

    public bool IsIn
    {
      get
      {
        return (myProperties.ParamFlags & CorParamAttr.pdIn) == CorParamAttr.pdIn;
      }
    }

    public bool IsOut
    {
      get
      {
        return (myProperties.ParamFlags & CorParamAttr.pdOut) == CorParamAttr.pdOut;
      }
    }

    public bool IsParamArray
    {
      get
      {
        return myIsParamArray;
      }
    }

    public bool IsOptional
    {
      get
      {
        return (myProperties.ParamFlags & CorParamAttr.pdOptional) == CorParamAttr.pdOptional;
      }
    }

    public bool HasMarshalSpec
    {
      get
      {
        return (myProperties.ParamFlags & CorParamAttr.pdHasFieldMarshal) == CorParamAttr.pdHasFieldMarshal;
      }
    }

    public bool HasDefaultValue
    {
      get
      {
        return myHasDefaultValue;
      }
    }

    public object GetDefaultValue()
    {
      return myDefaultValue;
    }

    public IBlob GetDefaultValueBlob()
    {
      return myDefaultValueBlob;
    }

    #endregion
    public override string ToString()
    {
        return String.Format("MetadataParameter({0} of {1})",Name,DeclaringMethod);
    }
  }
}
