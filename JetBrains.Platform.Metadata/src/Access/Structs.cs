/*
 * Holds the values read for one metadata row in small read-only carriers: custom attributes,
 * member references, security declarations, resources, method implementations, P/Invoke data,
 * method specs and assembly, exported-type and file references. Each type stores its constructor
 * arguments in readonly fields and returns them through getters. Only MemberProperties checks an
 * argument. All but PInvokeProperties are structs, so copies are independent values, but an IBlob
 * field copies only the reference, so copies share one blob. No type keeps shared state or needs
 * calls in a set order.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;

// ReSharper disable CheckNamespace

namespace JetBrains.Metadata.Access
{
  public struct CustomAttributeProperties
  {
    readonly IBlob myValue;
    readonly MetadataToken myTypeToken;
    readonly MetadataToken myParentToken;

    /// <summary>
    /// Parent and type are both MetadataToken, so swapping them still compiles and gives wrong
    /// fields. Keep the order parent, type, value.
    /// </summary>
    public CustomAttributeProperties(MetadataToken parentToken, MetadataToken typeToken, IBlob value)
    {
      myParentToken = parentToken;
      myTypeToken = typeToken;
      myValue = value;
    }

    public MetadataToken ParentToken
    {
      get { return myParentToken; }
    }

    public MetadataToken TypeToken
    {
      get { return myTypeToken; }
    }

    public IBlob Value
    {
      get { return myValue; }
    }
  }

  public struct MemberReferenceProperties
  {
    readonly string myName;
    readonly MetadataToken myOwnerToken;
    readonly IBlob mySignatureBlob;

    /// <summary>
    /// The arguments go owner, name, blob, while the fields are declared name, owner, blob. The
    /// differing types mean a swapped call will not compile.
    /// </summary>
    public MemberReferenceProperties(MetadataToken ownerToken, string name, IBlob signatureBlob)
    {
      myOwnerToken = ownerToken;
      myName = name;
      mySignatureBlob = signatureBlob;
    }

    public MetadataToken OwnerToken
    {
      get { return myOwnerToken; }
    }

    public string Name
    {
      get { return myName; }
    }

    public IBlob SignatureBlob
    {
      get { return mySignatureBlob; }
    }
  }

  public struct MemberProperties
  {
    /// <summary>
    /// This is non-null only for instances built through the constructor, because
    /// default(MemberProperties) leaves it null.
    /// </summary>
    [NotNull] private readonly string myName;
    /// <summary>
    /// The flags are kept as a raw int with no range or bit check. Callers decide what the bits
    /// mean.
    /// </summary>
    private readonly int myAttributes;

    [NotNull]
    public string Name
    {
      get { return myName; }
    }

    public int Attributes
    {
      get { return myAttributes; }
    }

    public MemberProperties([NotNull] string name, int attributes)
    {
      // This null name check is the only argument check in these types. An empty string passes,
      // and a struct made with default or new MemberProperties() never runs it.
      if (name == null) throw new ArgumentNullException("name");

      myName = name;
      myAttributes = attributes;
    }
  }

  public struct DeclSecurityProperties
  {
    readonly ushort myAction;
    readonly IBlob myPermissionSetBlob;

    /// <summary>
    /// The action is stored as given. No range check is made against any list of known actions.
    /// </summary>
    public DeclSecurityProperties(ushort action, IBlob permissionSetBlob)
    {
      myAction = action;
      myPermissionSetBlob = permissionSetBlob;
    }

    public ushort Action
    {
      get { return myAction; }
    }

    public IBlob PermissionSetBlob
    {
      get { return myPermissionSetBlob; }
    }
  }

  public struct ManifestResourceProperties
  {
    readonly uint myOffset;
    readonly string myName;
    readonly ManifestResourceAttributes myFlags;
    readonly MetadataToken myImplementation;

    /// <summary>
    /// The offset and flags are copied without checks, and the implementation token may be any
    /// token value the caller passes.
    /// </summary>
    public ManifestResourceProperties(uint offset, string name, ManifestResourceAttributes flags,
      MetadataToken implementation)
    {
      myOffset = offset;
      myName = name;
      myFlags = flags;
      myImplementation = implementation;
    }

    public uint Offset
    {
      get { return myOffset; }
    }

    public string Name
    {
      get { return myName; }
    }

    public ManifestResourceAttributes Flags
    {
      get { return myFlags; }
    }

    public MetadataToken Implementation
    {
      get { return myImplementation; }
    }
  }

  public struct MethodImplementationProperties
  {
    readonly MetadataToken myBodyToken;
    readonly MetadataToken myMethodToken;
    readonly MetadataToken myTypeToken;

    /// <summary>
    /// All three arguments are MetadataToken, so a call that mixes up type, method and body still
    /// compiles and fills the wrong fields.
    /// </summary>
    public MethodImplementationProperties(MetadataToken typeToken, MetadataToken methodToken, MetadataToken bodyToken)
    {
      myTypeToken = typeToken;
      myMethodToken = methodToken;
      myBodyToken = bodyToken;
    }

    public MetadataToken TypeToken
    {
      get { return myTypeToken; }
    }

    public MetadataToken MethodToken
    {
      get { return myMethodToken; }
    }

    public MetadataToken BodyToken
    {
      get { return myBodyToken; }
    }
  }

  /// <summary>
  /// Unlike the structs around it, this is a reference type. A variable of it can be null, and
  /// passing it shares one instance instead of copying it.
  /// </summary>
  public class PInvokeProperties
  {
    readonly CorPInvokeMap myFlags;
    readonly MetadataToken myImportScope;
    readonly string myImportName;

    /// <summary>
    /// The name comes before the scope here, while the getters list the scope first. Their types
    /// differ, so a swap fails to compile.
    /// </summary>
    public PInvokeProperties(CorPInvokeMap flags, string importName, MetadataToken importScope)
    {
      myFlags = flags;
      myImportScope = importScope;
      myImportName = importName;
    }

    public CorPInvokeMap Flags
    {
      get { return myFlags; }
    }

    public MetadataToken ImportScope
    {
      get { return myImportScope; }
    }

    public string ImportName
    {
      get { return myImportName; }
    }
  }

  public struct MethodSpecProperties
  {
    readonly MetadataToken myMethodDefOrRef;
    readonly IBlob myInstantiation;

    /// <summary>
    /// A copy of this struct shares the instantiation blob with the original, because only the
    /// IBlob reference is copied.
    /// </summary>
    public MethodSpecProperties(MetadataToken methodDefOrRef, IBlob instantiation)
    {
      myMethodDefOrRef = methodDefOrRef;
      myInstantiation = instantiation;
    }

    public MetadataToken MethodDefOrRef
    {
      get { return myMethodDefOrRef; }
    }

    public IBlob Instantiation
    {
      get { return myInstantiation; }
    }
  }

  public struct AssemblyReference
  {
    private readonly MetadataToken myAssemblyReferenceToken;
    private readonly AssemblyNameInfo myAssemblyName;

    public MetadataToken AssemblyReferenceToken
    {
      get { return myAssemblyReferenceToken; }
    }

    public AssemblyNameInfo AssemblyName
    {
      get { return myAssemblyName; }
    }

    /// <summary>
    /// Neither the token nor the name is checked, so a mismatched pair is stored as given.
    /// </summary>
    public AssemblyReference(MetadataToken assemblyReferenceToken, AssemblyNameInfo assemblyName)
    {
      myAssemblyReferenceToken = assemblyReferenceToken;
      myAssemblyName = assemblyName;
    }
  }

  public struct ExportedTypeProperty
  {
    private readonly MetadataToken myToken;
    private readonly string myClrName;
    private readonly MetadataToken myImplementation;
    private readonly MetadataToken myTypeDef;
    private readonly CorTypeAttr myExportedTypeFlags;

    /// <summary>
    /// Token, implementation and typeDef are all MetadataToken, so the compiler cannot catch them
    /// being passed in the wrong order.
    /// </summary>
    public ExportedTypeProperty(MetadataToken token, string clrName, MetadataToken implementation, MetadataToken typeDef, CorTypeAttr exportedTypeFlags)
    {
      myToken = token;
      myClrName = clrName;
      myImplementation = implementation;
      myTypeDef = typeDef;
      myExportedTypeFlags = exportedTypeFlags;
    }

    public MetadataToken Token
    {
      get { return myToken; }
    }

    public string ClrName
    {
      get { return myClrName; }
    }

    public MetadataToken Implementation
    {
      get { return myImplementation; }
    }

    public MetadataToken TypeDef
    {
      get { return myTypeDef; }
    }

    public CorTypeAttr ExportedTypeFlags
    {
      get { return myExportedTypeFlags; }
    }
  }

  public struct FileReference
  {
    private readonly string myName;
    private readonly MetadataToken myToken;
    private readonly CorFileFlags myFileFlags;

    /// <summary>
    /// Unlike most constructors here, the name comes before the token.
    /// </summary>
    public FileReference(string name, MetadataToken token, CorFileFlags fileFlags)
    {
      myName = name;
      myToken = token;
      myFileFlags = fileFlags;
    }

    public string Name
    {
      get { return myName; }
    }

    public MetadataToken Token
    {
      get { return myToken; }
    }

    public CorFileFlags FileFlags
    {
      get { return myFileFlags; }
    }
  }
}
