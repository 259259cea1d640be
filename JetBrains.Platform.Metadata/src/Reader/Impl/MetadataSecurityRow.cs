/*
 * Represents a DeclSecurity metadata row. The security action and the permission set blob are read
 * once in the constructor. The blob is decoded into security attributes only when Attributes is
 * first read.
 */
using System;
using System.Security.Permissions;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;


namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Immutable.
  /// </summary>
  public class MetadataSecurityRow : MetadataEntity, IMetadataSecurityRow
  {
    private readonly SecurityAction myAction;
    private readonly IBlob myPermissionSetBlob;
    /// <summary>
    /// Null until the first decode. After that it holds the result, or an empty array if decoding
    /// failed.
    /// </summary>
    private IMetadataSecurityAttribute[] myAttributes;

    public MetadataSecurityRow(MetadataToken declSecurityToken, IMetadataAssembly assembly)
      : base(declSecurityToken, assembly)
    {
      var props = assembly.MetadataAccess.GetDeclSecurityProperties(declSecurityToken);

      myAction = (SecurityAction)props.Action;
      myPermissionSetBlob = props.PermissionSetBlob;
    }

    public SecurityAction Action
    {
      get { return myAction; }
    }

    public IMetadataSecurityAttribute[] Attributes
    {
      get
      {
        if (myAttributes == null)
        {
          // Set before decoding so that, if decoding throws, the empty array stays cached and the
          // failure is logged once rather than on every access.
          myAttributes = EmptyArray<IMetadataSecurityAttribute>.Instance;
          try
          {
            myAttributes = PermissionSetBlobDecoder.DecodeBlob(myPermissionSetBlob, this);
          }
          catch (Exception ex)
          {
            Logger.LogException("Can't decode declsecurity blob " + myToken + " from " + myAssembly.Location,
                                ex);
          }
        }
        return myAttributes;
      }
    }

    public override string ToString()
    {
      // Reading Attributes here triggers decoding if it has not happened yet.
      return "MetadataSecurityRow(" + Action + ", " + Attributes.AggregateString(" : ", (sb, sa) => sb.Append(sa.ToString())) + ")";
    }
  }
}
