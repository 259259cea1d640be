/*
 * Stores a custom modifier's kind, required or optional, together with the modifier type, and
 * exposes both unchanged.
 */
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  public class MetadataTypeModifier : IMetadataTypeModifier
  {
    private readonly MetadataModifierKind myKind;
    private readonly IMetadataType myType;

    public MetadataTypeModifier(MetadataModifierKind kind, IMetadataType type)
    {
      myKind = kind;
      myType = type;
    }

    public MetadataModifierKind Kind
    {
      get
      {
        return myKind;
      }
    }

    public IMetadataType Type
    {
      get
      {
        return myType;
      }
    }
  }
}
