/*
 * Wraps one field definition from assembly metadata, reading everything eagerly in the
 * constructor: flags, name, declaring type, initial-value RVA, the decoded field signature, any
 * constant value and any marshalling blob. Constant values take two paths. Decimal fields get
 * their value through DecimalConstantUtil and are then reported as literal even without the
 * literal flag. Other literal fields decode their stored constant blob by element type.
 * Accessibility is read from a masked subfield of the flags, and other properties from single flag
 * bits.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using System;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;

  public class MetadataField : MetadataEntity, IMetadataField
  {
    /// <summary>
    /// Decoded constant, or null when the field has none or it could not be decoded.
    /// </summary>
    private object myLiteralValue;

    private readonly int myFieldOffset = -1;
    private readonly FieldSignature mySignature;
    private readonly IMetadataTypeInfo myDeclaringType;
    /// <summary>
    /// Set only when a decimal constant was extracted; widens IsLiteral beyond the metadata flag.
    /// </summary>
    private bool myIsLiteral;
    private readonly CorFieldAttr myFlags;
    private readonly MetadataToken myDeclaringTypeToken;
    private readonly string myName;
    private readonly uint myInitialValueRva;
    private IBlob myLiteralValueBlob;
    private readonly IBlob myMarshalSpec;

    public MetadataField(MetadataToken token, IMetadataAssembly assembly, int fieldOffset)
      : base(token, assembly)
    {
      FieldProperties fieldProperties = myAssembly.MetadataAccess.GetFieldProperties(myToken);

      myAssembly = assembly;
      myFlags = fieldProperties.FieldFlags;
      myDeclaringTypeToken = fieldProperties.DeclaringTypeToken;
      myName = fieldProperties.Name;
      myInitialValueRva = fieldProperties.Rva;

      myFieldOffset = fieldOffset;
      // The declaring type must be resolved before the signature is decoded, because the decode
      // context is built from DeclaringType.
      myDeclaringType = myAssembly.GetTypeInfoFromToken(myDeclaringTypeToken);

      IMetadataType fieldType = FieldSignatureBlobDecoder.DecodeFieldSig<IMetadataType, MethodSignature>(
        fieldProperties.SignatureBlob,
        new MetadataTypeBuilder(myAssembly, TypeDecodeContext.CreateContextFromType(DeclaringType)));
      mySignature = new FieldSignature(fieldType);

      // Runs after the signature is assigned, since the literal import inspects the field type.
      ImportLiteralValue(fieldProperties);

      // The marshalling blob is fetched only when the flags say one exists; otherwise MarshalSpec
      // stays null.
      if (HasMarshalSpec)
      {
        myMarshalSpec = myAssembly.MetadataAccess.GetMarshalSpec(token);
      }
    }

    public string Name
    {
      get { return myName; }
    }

    public IMetadataType Type
    {
      get { return mySignature.Type; }
    }

    public IMetadataTypeInfo DeclaringType
    {
      get { return myDeclaringType; }
    }

    public IBlob MarshalSpec
    {
      get { return myMarshalSpec; }
    }

    public object GetLiteralValue()
    {
      return myLiteralValue;
    }

    public IBlob GetLiteralValueBlob()
    {
      return myLiteralValueBlob;
    }

    public int Offset
    {
      get { return myFieldOffset; }
    }

    #region IMetadataField Members

    public FieldSignature Signature
    {
      get { return mySignature; }
    }

    public uint InitialValueRva
    {
      get { return myInitialValueRva; }
    }

    #region Flags of MetadataField

    // fdAssembly accessibility (layer above public, for .NET assembly only)
    //fdFieldAccessMask = 0x0007, method access
    //fdAssembly = 0x0003, // Accessible only by the parent and other members of the assembly.
    public bool IsAssembly
    {
      // Accessibility values share bits, so the masked value is compared for equality rather than
      // tested bit by bit. Public is 0x6 and family is 0x4, so a bare 0x4 bit test would also
      // accept public fields.
      get { return (myFlags & CorFieldAttr.fdFieldAccessMask) == CorFieldAttr.fdAssembly; }
    }

    //fdPrivate = 0x0001, // Accessible only by the parent type.
    public bool IsPrivate
    {
      get { return (myFlags & CorFieldAttr.fdFieldAccessMask) == CorFieldAttr.fdPrivate; }
    }

    //fdPublic = 0x0006, // Accessible by anyone who has visibility to this scope.
    public bool IsPublic
    {
      get { return (myFlags & CorFieldAttr.fdFieldAccessMask) == CorFieldAttr.fdPublic; }
    }

    //fdFamily = 0x0004, // Accessible only by type and subtypes.
    public bool IsFamily
    {
      get { return (myFlags & CorFieldAttr.fdFieldAccessMask) == CorFieldAttr.fdFamily; }
    }

    // fdFamANDAssem accessibility (.NET portable, cumulative
    //fdFamANDAssem = 0x0002, // Accessible by subtypes only in this Assembly.
    public bool IsFamilyAndAssembly
    {
      get { return (myFlags & CorFieldAttr.fdFieldAccessMask) == CorFieldAttr.fdFamANDAssem; }
    }

    // fdFamORAssem = 0x0005, // Accessibility is the union: public or family or both.
    public bool IsFamilyOrAssembly
    {
      get { return (myFlags & CorFieldAttr.fdFieldAccessMask) == CorFieldAttr.fdFamORAssem; }
    }

    public bool IsSpecialName
    {
      get { return (myFlags & CorFieldAttr.fdSpecialName) == CorFieldAttr.fdSpecialName; }
    }

    public bool IsStatic
    {
      get { return (myFlags & CorFieldAttr.fdStatic) == CorFieldAttr.fdStatic; }
    }

    public bool IsInitOnly
    {
      get { return (myFlags & CorFieldAttr.fdInitOnly) == CorFieldAttr.fdInitOnly; }
    }

    /// <summary>
    /// Constant value
    /// </summary>
    public bool IsLiteral
    {
      get
      {
        // Also true for decimal fields whose constant was extracted, even when the literal flag is
        // absent.
        return (myFlags & CorFieldAttr.fdLiteral) == CorFieldAttr.fdLiteral || myIsLiteral;
      }
    }

    public bool HasMarshalSpec
    {
      get { return (myFlags & CorFieldAttr.fdHasFieldMarshal) == CorFieldAttr.fdHasFieldMarshal; }
    }

    // Can this field be serialized?
    // e.g. System.Exception.inner_exception mark as [NonSerialized]
    public bool NotSerialized
    {
      get { return (myFlags & CorFieldAttr.fdNotSerialized) == CorFieldAttr.fdNotSerialized; }
    }


    #endregion

    #endregion

    private void ImportLiteralValue(FieldProperties fieldProperties)
    {
      myLiteralValue = null;

      // Array-typed fields never get a constant value.
      if (mySignature.Type is IMetadataArrayType)
        return;

      IMetadataClassType type = mySignature.Type as IMetadataClassType;
      if (type == null)
      {
        // Only the metadata flag counts here, since myIsLiteral has not been set yet; the field
        // keeps a null value.
        if (IsLiteral)
          JetBrains.Util.Logger.LogMessage("Field type {0} marked as literal", mySignature.Type.AssemblyQualifiedName);
        return;
      }

      // Decimal is checked before the literal flag, so a decimal field can get a value without
      // that flag.
      if (MetadataTypeUtil.IsMscorlibClassType(mySignature.Type, "System.Decimal"))
      {
        myLiteralValueBlob = DecimalConstantUtil.ExtractDecimalConstantBlob(this);
        // When no blob or value is found, the field stays non-literal unless its flag says
        // otherwise.
        if (myLiteralValueBlob != null)
        {
          decimal? value = DecimalConstantUtil.ExtractDecimalConstant(myLiteralValueBlob);
          if (value != null)
          {
            myLiteralValue = value.Value;
            myIsLiteral = true;
          }
        }
        return;
      }

      if (IsLiteral && fieldProperties.Value != null)
      {
        ElementType elementType = fieldProperties.ConstantValueElementType;

        // When the constant row records no element type, it is derived from the field's declared
        // type.
        if (elementType == ElementType.None)
        {
          elementType = MetadataLoader.FindElementType(mySignature.Type);
        }

        myLiteralValueBlob = fieldProperties.Value;
        // The stored value length is passed along with a reader positioned at the start of the
        // blob.
        myLiteralValue = LiteralValueDecoder.GetLiteralValue(elementType, myLiteralValueBlob.CreateReader(0), fieldProperties.ValueLength);
      }
    }

    public override string ToString()
    {
      return "MetadataField(" + myDeclaringType.FullyQualifiedName + "::" + myName + ")";
    }
  }
}
