namespace JetBrains.Metadata.Reader.API
{
  using System;
  using Impl;
  using Metadata.Utils;


  /// <summary>
  /// Provides information about the fully-qualified signature of a field.
  /// </summary>
  public class FieldSignature
  {
    readonly IMetadataType myType;

    /// <summary>Initializes a field signature object with the specified type.</summary>
    /// <param name="type">
    /// The type of the field whose signature is being described.
    /// </param>
    public FieldSignature(IMetadataType type)
    {
      myType = type;
    }

    /// <summary>
    /// Gets the type of the field described by this field signature.
    /// </summary>
    public IMetadataType Type
    {
      get { return myType; }
    }

    /// <summary>
    /// The blob is a field signature: a leading byte that is skipped, followed by the encoded field
    /// type.
    /// </summary>
    internal static FieldSignature FromBlob(IBlob blob, IMetadataAssembly assembly, TypeDecodeContext context)
    {
      var reader = blob.CreateReader();

      reader.ReadByte(); // field flags
      var type = assembly.Internals.DecodeType(reader, context);

      return new FieldSignature(type);
    }
   
    /// <summary>
    /// Returns whether this signature and another signature are equal.
    /// </summary>
    /// <param name="other">The other signature.</param>
    /// <returns>True if both signatures are equal, False otherwise.</returns>
    public bool IsEqualTo(FieldSignature other)
    {
      // Only the field types are compared, through the metadata type comparer rather than
      // reference equality.
      return MetadataTypeComparer.Instance.Equals(Type, other.Type);
    }
  }
}
