/*
 * Holds one attribute decoded from a declarative security permission set: its type, the fields and
 * properties it initializes, and the security row it came from. The arrays and objects are stored
 * as given and returned as stored, with no validation.
 */
using System;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;


namespace JetBrains.Metadata.Reader.Impl
{
  internal class MetadataSecurityAttribute : IMetadataSecurityAttribute
  {
    private readonly IMetadataCustomAttributeFieldInitialization[] myInitializedFields;
    private readonly IMetadataCustomAttributePropertyInitialization[] myInitializedProperties;
    private readonly IMetadataTypeInfo myType;
    private readonly IMetadataSecurityRow myDeclaringSecurityRow;

    /// <summary>
    /// This class accepts null for any argument; only ToString dereferences the type.
    /// </summary>
    public MetadataSecurityAttribute(IMetadataTypeInfo type,
                                     IMetadataCustomAttributeFieldInitialization[] initializedFields,
                                     IMetadataCustomAttributePropertyInitialization[] initializedProperties,
                                     IMetadataSecurityRow declaringSecurityRow)
    {
      myType = type;
      myInitializedProperties = initializedProperties;
      myDeclaringSecurityRow = declaringSecurityRow;
      myInitializedFields = initializedFields;
    }

    public IMetadataSecurityRow DeclaringSecurityRow
    {
      get { return myDeclaringSecurityRow; }
    }

    public IMetadataTypeInfo Type
    {
      get { return myType; }
    }

    public IMetadataCustomAttributeFieldInitialization[] InitializedFields
    {
      get { return myInitializedFields; }
    }

    public IMetadataCustomAttributePropertyInitialization[] InitializedProperties
    {
      get { return myInitializedProperties; }
    }

    public override string ToString()
    {
      // Prints only the attribute type, not its initialized fields or properties.
      return "SecurityAttribute(" + myType.FullyQualifiedName + ")";
    }
  }
}
