/*
 * Immutable value holding one method's metadata: its name, declaring type token, signature blob,
 * the relative virtual address of its code, and its method and implementation flags. The
 * constructor stores each argument, and the properties return them unchanged, with no parsing or
 * checks.
 */
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Access
{
  public struct MethodProperties
  {
    public MethodProperties(string name, MetadataToken declaringTypeToken,
      IBlob signature, uint codeRVA, CorMethodAttr methodFlags, CorMethodImpl implFlags)
    {
      myName = name;
      myDeclaringTypeToken = declaringTypeToken;
      mySignature = signature;
      myCodeRVA = codeRVA;
      myMethodFlags = methodFlags;
      myImplFlags = implFlags;
    }

    public string Name
    {
      get { return myName; }
    }

    public MetadataToken DeclaringTypeToken
    {
      get { return myDeclaringTypeToken; }
    }

    public IBlob Signature
    {
      get { return mySignature; }
    }

    /// <summary>
    /// Unsigned address taken from the caller; nothing here resolves it.
    /// </summary>
    public uint CodeRVA
    {
      get { return myCodeRVA; }
    }

    public CorMethodAttr MethodFlags
    {
      get { return myMethodFlags; }
    }

    public CorMethodImpl ImplFlags
    {
      get { return myImplFlags; }
    }

    private readonly uint myCodeRVA;
    private readonly MetadataToken myDeclaringTypeToken;
    private readonly CorMethodImpl myImplFlags;
    private readonly CorMethodAttr myMethodFlags;
    private readonly string myName;
    private readonly IBlob mySignature;
  }
}
