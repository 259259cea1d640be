/*
 * Immutable value holding one field's metadata: its name, declaring type token, flags and
 * signature blob, the element type and blob of a constant value, a length for that value, and a
 * relative virtual address. Properties return the stored arguments unchanged; nothing is parsed or
 * checked here.
 */
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Access
{
  public struct FieldProperties
  {
    /// <summary>
    /// Only the signature blob is marked not null; value, valueChars and rva are stored as given,
    /// and valueChars is exposed as ValueLength.
    /// </summary>
    public FieldProperties(
      string name, 
      MetadataToken declaringTypeToken, 
      CorFieldAttr fieldFlags, 
      [NotNull] IBlob signatureBlob,
      ElementType constantValueElementType,
      IBlob value,
      int valueChars,
      uint rva)
    {
      myName = name;
      myRva = rva;
      myValueLength = valueChars;
      myDeclaringTypeToken = declaringTypeToken;
      myFieldFlags = fieldFlags;
      mySignatureBlob = signatureBlob;
      myConstantValueElementType = constantValueElementType;
      myValue = value;
    }

    public string Name
    {
      get { return myName; }
    }

    public MetadataToken DeclaringTypeToken
    {
      get { return myDeclaringTypeToken; }
    }

    public CorFieldAttr FieldFlags
    {
      get { return myFieldFlags; }
    }

    public IBlob SignatureBlob
    {
      get { return mySignatureBlob; }
    }

    public ElementType ConstantValueElementType
    {
      get { return myConstantValueElementType; }
    }

    public IBlob Value
    {
      get { return myValue; }
    }

    public int ValueLength
    {
      get { return myValueLength; }
    }

    /// <summary>
    /// Unsigned relative virtual address taken as passed; nothing here resolves it to file data.
    /// </summary>
    public uint Rva
    {
      get { return myRva; }
    }

    private readonly ElementType myConstantValueElementType;
    private readonly MetadataToken myDeclaringTypeToken;
    private readonly CorFieldAttr myFieldFlags;
    private readonly string myName;
    private readonly IBlob mySignatureBlob;
    private readonly IBlob myValue;
    private readonly int myValueLength;
    private readonly uint myRva;
  }
}
