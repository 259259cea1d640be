using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Base of the signature types: keeps the custom modifiers and the pinned flag; a type is
  /// resolved when its modifiers' types are.
  /// </summary>
  public abstract class MetadataTypeBase : IMetadataType
  {
    private readonly IMetadataTypeModifier[] myTypeModifiers;
    private readonly bool myPinned;

    protected MetadataTypeBase(IMetadataTypeModifier[] typeModifiers, bool pinned)
    {
      myTypeModifiers = typeModifiers;
      myPinned = pinned;
    }

    public IMetadataTypeModifier[] TypeModifiers
    {
      get { return myTypeModifiers; }
    }

    public bool Pinned
    {
      get { return myPinned; }
    }

    public virtual bool IsResolved
    {
      get
      {
        foreach (IMetadataTypeModifier modifier in myTypeModifiers)
        {
          if (!modifier.Type.IsResolved)
            return false;
        }
        return true;
      }
    }

    public abstract string FullName { get; }

    public abstract string AssemblyQualification { get; }

    /// <summary>The full name followed by the assembly qualification.</summary>
    public virtual string AssemblyQualifiedName
    {
      get { return FullName + AssemblyQualification; }
    }

    public abstract void Accept(IMetadataTypeVisitor visitor);

    public abstract IMetadataType Transform(IMetadataTypeTransformer transformer);

    public override string ToString()
    {
      return FullName;
    }
  }
}
