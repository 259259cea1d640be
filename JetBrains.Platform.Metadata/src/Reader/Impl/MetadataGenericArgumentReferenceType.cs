/*
 * Represents a type written as a reference to a generic parameter, such as T in a signature. Its
 * names are just the parameter's name with no assembly qualification, so a generic class type's
 * FullName embeds it bare. It counts as resolved only when the base checks pass and the referenced
 * parameter is resolved.
 */
#pragma warning disable 1591

namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Annotations;
  using JetBrains.Metadata.Reader.API;

  internal class MetadataGenericArgumentReferenceType : MetadataTypeBase, IMetadataGenericArgumentReferenceType
  {
    [NotNull] private readonly IMetadataGenericArgument myArgument;

    public MetadataGenericArgumentReferenceType([NotNull] IMetadataGenericArgument argument, IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myArgument = argument;
    }

    #region IMetadataGenericArgumentReferenceType Members

    public IMetadataGenericArgument Argument
    {
      get { return myArgument; }
    }

    public override string AssemblyQualification
    {
      get
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Equal to FullName, which lets MetadataClassType write such an argument without brackets.
    /// </summary>
    public override string AssemblyQualifiedName
    {
      get
      {
        return myArgument.Name;
      }
    }

    public override bool IsResolved
    {
      get
      {
        if (!base.IsResolved)
          return false;

        return Argument.IsResolved;
      }
    }

    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitGenericArgumentReferenceType(this);
    }

    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformGenericArgumentReferenceType(this);
    }

    public override string FullName
    {
      get
      {
        return myArgument.Name;
      }
    }

    #endregion
  }
}

#pragma warning restore 1591
