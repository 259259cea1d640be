/*
 * Describes a method's return value and holds the type and method passed in by the caller. The
 * parameter row's flags are read from metadata access at construction, and the marshalling blob is
 * fetched up front only when those flags say one exists.
 */
using System;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
  public class MetadataReturnValue : MetadataEntity, IMetadataReturnValue
  {
    private readonly IMetadataType myType;
    private readonly ParamProperties myProperties;
    private readonly IMetadataMethod myMethod;
    private readonly IBlob myMarshalSpec;

    public MetadataReturnValue(MetadataToken token, IMetadataType type, IMetadataMethod method, IMetadataAssembly assembly)
      : base(token, assembly)
    {
      myType = type;
      myMethod = method;
      myProperties = myAssembly.MetadataAccess.GetParameterProperties(myToken);
      // HasMarshalSpec reads myProperties, so the properties must be loaded first. When the flag
      // is clear, myMarshalSpec stays null.
      if (HasMarshalSpec)
        myMarshalSpec = myAssembly.MetadataAccess.GetMarshalSpec(token);
    }

    #region IMetadataReturnValue Members

    public IMetadataMethod DeclaringMethod
    {
      get { return myMethod; }
    }

    public IMetadataType Type
    {
      get { return myType; }
    }

    public bool HasMarshalSpec { get { return (myProperties.ParamFlags & CorParamAttr.pdHasFieldMarshal) == CorParamAttr.pdHasFieldMarshal; } }

    public IBlob MarshalSpec
    {
      get { return myMarshalSpec;  }
    }

    #endregion

    public override string ToString()
    {
      // The result reads like MetadataReturnValue(...), with the declaring method's own string
      // form inside the parentheses.
      return String.Format("{0}({1})", typeof(MetadataReturnValue).Name, myMethod);
    }
  }
}
