/*
 * A placeholder class type that is never resolved. UndecodedType is a shared instance with no
 * modifiers, no assembly qualification and no generic arguments, and its full name is the text it
 * was built with. Visitors and transformers dispatch it as a class type.
 */
using System;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  internal class UnknownMetadataType : MetadataTypeBase, IMetadataClassType
  {
    public static readonly UnknownMetadataType UndecodedType = new UnknownMetadataType("#Undecoded#Type#");

    private readonly string myComment;

    /// <summary>
    /// Private, so the static UndecodedType is the only instance.
    /// </summary>
    private UnknownMetadataType(string comment)
      : base(EmptyArray<IMetadataTypeModifier>.Instance, false)
    {
      myComment = comment;
    }

    #region IMetadataType Members

    public override bool IsResolved
    {
      get { return false; }
    }

    #endregion

    #region IMetadataElement Members

    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitClassType(this);
    }

    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformClassType(this);
    }

    #endregion

    #region Implementation of IMetadataClassType

    public override string FullName
    {
      get { return myComment; }
    }

    public override string AssemblyQualification
    {
      get { return String.Empty; }
    }


    public IMetadataTypeInfo Type
    {
      // Builds a new UnresolvedTypeInfo from the same text on every read.
      get { return new UnresolvedTypeInfo(myComment); } 
    }

    public IMetadataType[] Arguments
    {
      get { return EmptyArray<IMetadataType>.Instance; }
    }

    #endregion
  }
}
