/*
 * Wraps another metadata type as a by-reference type. Qualification and naming are delegated to
 * the wrapped type, and the class takes part in visitor and transformer double dispatch.
 */
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  internal class MetadataReferenceType : MetadataTypeBase, IMetadataReferenceType
  {
    private readonly IMetadataType myType;

    public MetadataReferenceType(IMetadataType type, IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myType = type;
    }

    #region IMetadataReferenceType Members

    public IMetadataType Type
    {
      get { return myType; }
    }

    #endregion

    #region IMetadataType Members

    public override string AssemblyQualification { get { return myType.AssemblyQualification; } }

    /// <summary>
    /// The type counts as resolved only when the base modifiers resolve and the wrapped type
    /// resolves too.
    /// </summary>
    public override bool IsResolved
    {
      get
      {
        if (!base.IsResolved)
          return false;

        return myType.IsResolved;
      }
    }

    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitReferenceType(this);
    }

    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformReferenceType(this);
    }

    public override string FullName
    {
      // For example, a wrapped System.Int32 yields System.Int32&.
      get { return myType.FullName + "&"; }
    }

    #endregion
  }
}
