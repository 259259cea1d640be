/*
 * Represents an unmanaged pointer to another metadata type, taking assembly qualification and
 * resolution from the pointee and dispatching to the pointer-specific visitor and transformer
 * hooks.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Reader.API;

  internal class MetadataPointerType : MetadataTypeBase, IMetadataPointerType
  {
    #region implementation

    private readonly IMetadataType myType;

    public MetadataPointerType(IMetadataType type, IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myType = type;
    }

    #endregion

    #region ArrayType

    public IMetadataType Type
    {
      get
      {
        return myType;
      }
    }

    public override string AssemblyQualification
    {
      get
      {
        return myType.AssemblyQualification;
      }
    }

    public override bool IsResolved
    {
      get
      {
        // Resolved only when both the base type's own check and the pointee are resolved.
        if (!base.IsResolved)
          return false;
        return myType.IsResolved;
      }
    }

    #endregion

    #region visitors

    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitPointerType(this);
    }

    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformPointerType(this);
    }

    #endregion

    #region Short name

    public override string FullName
    {
      get
      {
        // Appends a star to the pointee's name, so System.Int32 becomes System.Int32*.
        return myType.FullName + "*";
      }
    }

    #endregion
  }
}
