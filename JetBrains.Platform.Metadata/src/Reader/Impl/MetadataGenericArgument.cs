/*
 * Describes one generic parameter of a type or method, read from its metadata row in the
 * constructor. The owner token decides the kind and which owner property can be non-null. That
 * owner then serves as the decode context for the parameter's constraint types, which are resolved
 * lazily and cached. ToString follows IL notation, prefixing the index with ! for type parameters
 * and !! for method parameters.
 */
#pragma warning disable 1591

namespace JetBrains.Metadata.Reader.Impl
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Util;

  public class MetadataGenericArgument : MetadataEntity, IMetadataGenericArgument
  {
    private GenericParamProperties myProperties;
    private IMetadataType[] myConstraints;
    private IMetadataTypeInfo myOwnerType;
    private IMetadataMethod myOwnerMethod;

    public MetadataGenericArgument(MetadataToken token, IMetadataAssembly assembly) : base(token, assembly)
    {
      myProperties = assembly.MetadataAccess.GetGenericParamProperties(myToken);
    }

    #region IMetadataGenericArgument Members

    /// <summary> The argument kind - type or method (method only in .Net 2.0).</summary>
    public GenericArgumentKind Kind
    {
      get
      {
        // Any owner that is not a method definition counts as a type owner.
        return myProperties.OwnerToken.IsMethodDef
                 ? GenericArgumentKind.Method
                 : GenericArgumentKind.Type;
      }
    }

    /// <summary> The name of this argument.</summary>
    public string Name
    {
      get
      {
        return myProperties.Name;
      }
    }

    /// <summary> The argument's index.</summary>
    public uint Index
    {
      get
      {
        return myProperties.ParamIndex;
      }
    }

    /// <summary> The argument owner (type). </summary>
    [CanBeNull]
    public IMetadataTypeInfo TypeOwner
    {
      get
      {
        if (myOwnerType == null)
        {
          // Stays null for a method-owned parameter, and a null result is checked again on each
          // access.
          if (myProperties.OwnerToken.IsTypeDef || myProperties.OwnerToken.IsTypeRef)
            myOwnerType = myAssembly.GetTypeInfoFromToken(myProperties.OwnerToken);
        }
        return myOwnerType;
      }
    }

    /// <summary> The argument owner (method, only in .Net 2.0).</summary>
    [CanBeNull]
    public IMetadataMethod MethodOwner
    {
      get
      {
        if (myOwnerMethod == null)
        {
          // Only method definitions are resolved; other owner kinds leave this null.
          if (myProperties.OwnerToken.IsMethodDef)
            myOwnerMethod = myAssembly.Internals.GetMethodFromToken(myProperties.OwnerToken).Method;
        }
        return myOwnerMethod;
      }
    }

    /// <summary> The constraints on this argument. </summary>
    [NotNull]
    public IMetadataType[] TypeConstraints
    {
      get
      {
        if (myConstraints == null)
        {
          // Parameters without constraints share the empty array instance.
          if (myProperties.Constraints.Length == 0)
            myConstraints = EmptyArray<IMetadataType>.Instance;
          else
          {
            // The context comes from whichever owner exists, so constraints that mention the
            // owner's generic parameters can be decoded; with neither owner it stays null.
            TypeDecodeContext context = null;

            if (TypeOwner != null)
              context = TypeDecodeContext.CreateContextFromType(TypeOwner);
            else if (MethodOwner != null)
              context = TypeDecodeContext.CreateContextFromMethod(MethodOwner);

            myConstraints = new IMetadataType[myProperties.Constraints.Length];
            for (int i = 0; i < myProperties.Constraints.Length; i++)
            {
              myConstraints[i] = myAssembly.Internals.GetTypeFromToken(myProperties.Constraints[i],context);
            }
          }
        }

        return myConstraints;
      }
    }

    public GenericArgumentAttributes Attributes
    {
      get
      {
        // Reinterprets the raw metadata attribute bits as the API enumeration without conversion.
        return (GenericArgumentAttributes) myProperties.GenericParamAttributes;
      }
    }

    #endregion

    public override string ToString()
    {
      switch (Kind)
      {
        case GenericArgumentKind.Method:
          // For example, a method parameter with index 1 named TValue prints as
          // MetadataGenericArgument(!!1, TValue of ...), followed by the owning method.
          return string.Format("MetadataGenericArgument(!!{0}, {1} of {2})", Index, Name, MethodOwner);
        case GenericArgumentKind.Type:
          return string.Format("MetadataGenericArgument(!{0}, {1} of {2})", Index, Name, TypeOwner);
        default:
          // Not reached through Kind, which yields only Method or Type.
          throw new InvalidOperationException("Invalid generic argument kind: " + Kind);
      }
    }
  }
}

#pragma warning restore 1591
