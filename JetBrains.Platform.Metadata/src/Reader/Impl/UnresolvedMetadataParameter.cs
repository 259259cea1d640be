/*
 * Describes a method parameter from only a type, a declaring method and a generated name; every
 * other property returns a fixed value: in but not out, not optional, not a param array, no
 * marshal spec, no default value, a nil token and no custom attributes. Assembly is read from the
 * declaring method and is not stored here.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  // ReSharper disable once CheckNamespace
  internal class UnresolvedMetadataParameter : IMetadataParameter
  {
    /// <summary>
    /// Assembly is read through this field, so a null declaring method makes the Assembly getter
    /// throw.
    /// </summary>
    private readonly IMetadataMethod myDeclaringMethod;
    private readonly IMetadataType myType;
    private readonly string myName;

    public IMetadataAssembly Assembly
    {
      get { return myDeclaringMethod.Assembly; }
    }

    public string Name
    {
      get { return myName; }
    }

    public IMetadataType Type
    {
      get { return myType; }
    }

    public IMetadataMethod DeclaringMethod
    {
      get { return myDeclaringMethod; }
    }

    public MetadataBlob MarshalSpec
    {
      get { return null; }
    }

    public bool IsIn
    {
      // IsIn true and IsOut false describe an ordinary by-value input parameter.
      get { return true; }
    }

    public bool IsOut
    {
      get { return false; }
    }

    public bool IsParamArray
    {
      get { return false; }
    }

    public bool IsOptional
    {
      get { return false; }
    }

    public bool HasMarshalSpec
    {
      get { return false; }
    }

    public bool HasDefaultValue
    {
      get { return false; }
    }

    public object GetDefaultValue()
    {
      return null;
    }

    public MetadataToken Token
    {
      get { return MetadataToken.Nil; }
    }

    public IMetadataCustomAttribute[] CustomAttributes
    {
      get { return EmptyArray<IMetadataCustomAttribute>.Instance; }
    }

    public string[] CustomAttributesTypeName
    {
      get { return EmptyArray<string>.Instance; }
    }

    public UnresolvedMetadataParameter(IMetadataType type, IMetadataMethod declaringMethod, int index)
    {
      myType = type;
      myDeclaringMethod = declaringMethod;
      // The name is built from the position given by the caller, so index 2 gives "obj2"; nothing
      // checks that two parameters get distinct names.
      myName = "obj" + index;
    }

    /// <summary>
    /// The attribute name is ignored, because the result is always the shared empty array.
    /// </summary>
    public IList<IMetadataCustomAttribute> GetCustomAttributes(string attributeClassFullyQualifiedName)
    {
      return EmptyArray<IMetadataCustomAttribute>.Instance;
    }

    public bool HasCustomAttribute(string attributeClassFullyQualifiedName)
    {
      return false;
    }
  }
}
